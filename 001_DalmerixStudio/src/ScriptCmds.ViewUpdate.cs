/*
 * Keeps 2D projected views of the live 3D model in step with it, and adds a few display and
 * command-line tools. A view is an INSERT whose extended data, under ViewBaseApp or ViewDetailApp,
 * stores the projection settings. RebuildViews reads those values, regenerates the entities
 * through ViewEnts or DetailEnts, and moves each insert onto a new block inside one undo step per
 * view. ViewFollow runs that rebuild when model-space geometry changes, but only while ViewAuto is
 * on and the drawing carries the dictionary that MarkHasViews adds. The isolate, hide and
 * unisolate commands share the ObjOnly and ObjHidden sets of the editor's Scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
        /// <summary>
        /// Each click outside the base view places one more projected view in the direction of the
        /// click. size holds the base view's width and height. The loop ends on Enter or a keyword.
        /// Of the base insert's values, index 1 is azimuth, 2 is elevation, 3 is scale, 4 is the
        /// hidden-line flag and 5 is the id.
        /// </summary>
        private static IEnumerable<Ask> ProjLoop(ScriptCtx c, Model3D m, Insert bi, double[] size)
        {
            List<object> bv = Kx.Values(bi, ViewBaseApp);
            // This needs six values because the id at index 5 is read; with fewer, the command
            // prompts for nothing.
            if (bv.Count < 6) yield break;
            double az = Convert.ToDouble(bv[1], CultureInfo.InvariantCulture),
                   el = Convert.ToDouble(bv[2], CultureInfo.InvariantCulture),
                   n = Convert.ToDouble(bv[3], CultureInfo.InvariantCulture);
            bool hid = Convert.ToInt32(bv[4], CultureInfo.InvariantCulture) == 1;
            string id = Convert.ToString(bv[5]);
            double cx = bi.InsertPoint.X, cy = bi.InsertPoint.Y;
            int made = 0;
            while (true)
            {
                yield return c.Point("điểm đặt hình chiếu phụ (Enter = xong)", new XY(cx, cy));
                if (c.R.None || c.R.Key != null) break;
                double dx = c.R.X - cx, dy = c.R.Y - cy;
                // Half extents are clamped to at least 1, so a tiny or empty base view still has a
                // dead zone. Example: width 40 gives halfW 20; a click at dx=30 gives ox=+1, and a
                // click at dx=-10 gives ox=0.
                double halfW = Math.Max(size[0] / 2, 1), halfH = Math.Max(size[1] / 2, 1);
                int ox = Math.Abs(dx) > halfW ? Math.Sign(dx) : 0;
                int oy = Math.Abs(dy) > halfH ? Math.Sign(dy) : 0;
                // A click inside the base box shows a note and asks again; it is not counted.
                if (ox == 0 && oy == 0) { c.Note("Bấm ra ngoài hình cơ sở (trái / phải / trên / dưới / chéo)"); continue; }
                // The base direction and the offset signs are turned into the d1 and d2 that
                // PlaceView receives.
                KtFlatShot.Projected(az, el, ox, oy, out double d1, out double d2);
                // A side view keeps the base Y and takes X from the click, and a top or bottom
                // view keeps the base X. A diagonal view uses the click as it is. Example: base at
                // (0,0), halfH 20, click at (50,3) gives oy=0 and the point (50,0).
                XY ptS = new((oy == 0 ? c.R.X : (ox == 0 ? cx : c.R.X)), (ox == 0 ? c.R.Y : (oy == 0 ? cy : c.R.Y)));
                Insert made_ins = PlaceView(c, m, d1, d2, n, hid, ptS, id, out _, out string err);
                // When PlaceView fails it returns null with a message; the loop shows the message
                // and asks for another point.
                if (made_ins == null) { c.Note(err); continue; }
                made++;
                c.Note("Hình chiếu phụ " + made_ins.Block.Name + " — bấm tiếp hoặc Enter");
            }
            if (made > 0) c.Note(made + " hình chiếu phụ");
        }

        // Toàn bộ INSERT hình chiếu (VIEWBASE/VIEWDETAIL) trong mọi layout.
        public static List<Insert> AllViewInserts(CadDocument doc)
        {
            // Only block records named *Model_Space... or *Paper_Space... (case-insensitive) are
            // scanned, which covers every layout. An insert counts when it carries either view
            // tag.
            List<Insert> r = new();
            foreach (BlockRecord br in doc.BlockRecords)
                if (br.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
                    || br.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase))
                    foreach (var entity in br.Entities)
                        if (entity is Insert ins && (Kx.Has(ins, ViewBaseApp) || Kx.Has(ins, ViewDetailApp))) r.Add(ins);
            return r;
        }

        /// <summary>
        /// The setting is kept as a string in UiMem; anything other than the exact string "0" reads
        /// as on.
        /// </summary>
        public static bool ViewAuto { get => TorvoLia.UiMem.Get("vbase_auto") != "0";
                                      set => TorvoLia.UiMem.Set("vbase_auto", value ? "1" : "0"); }

        // Dựng lại NỘI DUNG mọi hình chiếu kèm, mỗi hình một mục undo.
        // Trả số hình chiếu dựng lại; lỗi dựng: bỏ qua hình đó (giữ hình cũ).
        public static int RebuildViews(CadEditor ed, IEnumerable<Insert> ins, out string err)
        {
            // Inserts that belong to another document are dropped. One live model is built per
            // call and shared by all views. If it can't be built, the method returns 0 and err
            // holds the message from Live.
            err = null;
            List<Insert> insL = ins.Where(i => i.Document == ed.Doc).ToList();
            if (insL.Count == 0) return 0;
            CadDocument doc = ed.Doc;
            Model3D m = KtFlatShot.Live(doc, out err);
            if (m == null) return 0;
            int n = 0;
            foreach (Insert bi in insL)
            {
                List<Entity> bs;
                string pfx;
                // The detail tag is checked first, so an insert that carries both tags is rebuilt
                // as a detail.
                if (Kx.Has(bi, ViewDetailApp))
                {
                    bs = DetailEnts(doc, m, bi, out err);
                    // When a rebuild fails, the view is skipped and keeps its old block; err keeps
                    // only the last failure.
                    if (bs == null) continue;
                    pfx = "DETAIL";
                }
                else
                {
                    List<object> bv = Kx.Values(bi, ViewBaseApp);
                    // Only indexes 1 to 4 are read here, so five values are enough, unlike the six
                    // that ProjLoop needs.
                    if (bv.Count < 5) continue;
                    double az = Convert.ToDouble(bv[1], CultureInfo.InvariantCulture),
                           el = Convert.ToDouble(bv[2], CultureInfo.InvariantCulture),
                           sc = Convert.ToDouble(bv[3], CultureInfo.InvariantCulture);
                    bool hid = Convert.ToInt32(bv[4], CultureInfo.InvariantCulture) == 1;
                    bs = ViewEnts(doc, m, az, el, sc, hid, out _, out err);
                    if (bs == null) continue;
                    pfx = "VIEW";
                }
                // The new block is filled before the undo step is recorded, so a redo reuses the
                // same block object.
                BlockRecord bn = new(NextBlockName(doc, pfx));
                foreach (Entity e in bs) bn.Entities.Add(e);
                // These locals are captured by both closures. gone records whether the do action
                // dropped the old block, so the undo action re-adds it only in that case.
                BlockRecord bo = bi.Block; Insert bii = bi; bool gone = false;
                ed.RunFn("Hình chiếu " + bn.Name,
                    () => {
                        // The block is re-added if an earlier undo removed it. The old block is
                        // dropped only when no insert references it any more and it is still in
                        // the table.
                        if (!doc.BlockRecords.Contains(bn.Name)) doc.BlockRecords.Add(bn);
                        DynBlock.InsBlock.SetValue(bii, bn);
                        gone = bo != null && InsertsOf(doc, bo).Count == 0
                               && doc.BlockRecords.Contains(bo.Name);
                        if (gone) PurgeOps.DropBlock(doc, bo);
                    },
                    () => {
                        // Undo reverses the order: it restores the old block if it was dropped,
                        // points the insert back at it, and removes the new block.
                        if (gone && !doc.BlockRecords.Contains(bo.Name))
                            doc.BlockRecords.Add(bo);
                        DynBlock.InsBlock.SetValue(bii, bo);
                        if (doc.BlockRecords.Contains(bn.Name)) PurgeOps.DropBlock(doc, bn);
                    }, new List<Entity> { bii });
                // n counts only the views whose entities were rebuilt.
                n++;
            }
            return n;
        }

        // Tự cập nhật hình chiếu khi mô hình đổi.
        public static int ViewFollow(CadEditor ed, HashSet<Entity> touched)
        {
            // Without auto update, a root dictionary or the view flag dictionary, the method
            // returns at once, so drawings without views are never scanned.
            if (!ViewAuto || ed.Doc.RootDictionary == null) return 0;
            if (!ed.Doc.RootDictionary.TryGetEntry<CadDictionary>(ViewRegDict, out _)) return 0; // không có hình chiếu
            // Bỏ CHỮ/ghi chú/khung nhìn khi xét "touched" — chúng không thuộc mô hình.
            if (!touched.Any(e => e.Document == ed.Doc && e.Owner == ed.Doc.ModelSpace
                && !(e is TextEntity) && !(e is MText) && !(e is Dimension) && !(e is Leader) && !(e is MultiLeader)
                && !(e is Viewport) && !Kx.Has(e, ViewBaseApp) && !Kx.Has(e, ViewDetailApp) && !Kx.Has(e, "LORLEFEN_VIEWDETAIL_DAU") && !Kx.Has(e, MarkupApp) && !Kx.Has(e, SectionPlaneApp)))
                return 0;
            // Every view in the document is rebuilt, not only those near the change, and any error
            // is discarded.
            List<Insert> ins = AllViewInserts(ed.Doc);
            if (ins.Count == 0) return 0;
            return RebuildViews(ed, ins, out _);
        }
        // Đánh cờ bản vẽ có hình chiếu (nếu chưa có).
        private static void MarkHasViews(CadDocument doc)
        {
            // The flag is added at most once; later calls find it and do nothing.
            if (!doc.RootDictionary.TryGetEntry<CadDictionary>(ViewRegDict, out _))
                doc.RootDictionary.Add(new CadDictionary(ViewRegDict));
        }

        private static IEnumerable<Ask> ViewUpdateCmd(ScriptCtx c)
        {
            // This is the manual rebuild of every view. The error text is shown only when nothing
            // was rebuilt; otherwise the count is shown.
            List<Insert> ins = AllViewInserts(c.Doc);
            if (ins.Count == 0) { c.Note("Bản vẽ không có hình chiếu (VIEWBASE)"); yield break; }
            int n = RebuildViews(c.Ed, ins, out string err);
            c.Ed.Regen();
            c.Note(err != null && n == 0 ? err : "VIEWUPDATE: dựng lại " + n + " hình chiếu / hình chi tiết theo mô hình 3D hiện tại");
            yield break;
        }

        private static IEnumerable<Ask> ViewUpdateAutoCmd(ScriptCtx c)
        {
            // Keywords 1 and 0 are offered, with the current state as the default.
            yield return c.Key("VIEWUPDATEAUTO — hình chiếu tự cập nhật khi mô hình đổi [1 bật / 0 tắt] <" + (ViewAuto ? "1" : "0") + ">", "1 0", ViewAuto ? "1" : "0");
            if (c.R.None) yield break;
            // An empty reply leaves the setting unchanged; "1" turns it on and any other keyword
            // turns it off.
            if (!string.IsNullOrEmpty(c.R.Key)) ViewAuto = c.R.Key == "1";
            c.Note("VIEWUPDATEAUTO = " + (ViewAuto ? "1 (tự cập nhật)" : "0 (VIEWUPDATE bằng tay)"));
        }

        // Dựng lại 1 hình chi tiết từ đầu VIEWDETAIL: chiếu vùng tròn, phóng ×. Trả null
        // nếu lỗi (msg trong err).
        private static List<Entity> DetailEnts(CadDocument doc, Model3D m, Insert di, out string err)
        {
            // Values are azimuth, elevation, circle centre x and y and radius in projection units,
            // a divisor, and the hidden flag at index 7, so at least eight values are needed. The
            // label at index 8 isn't read here.
            err = null;
            List<object> dv = Kx.Values(di, ViewDetailApp);
            if (dv.Count < 8) { err = "thiếu dữ liệu"; return null; }
            double D(int i) => Convert.ToDouble(dv[i], CultureInfo.InvariantCulture);
            double az = D(1), el = D(2), cx = D(3), cy = D(4), r = D(5), k = D(6);
            bool hid = Convert.ToInt32(dv[7], CultureInfo.InvariantCulture) == 1;
            // The whole model is projected, and each segment is then clipped to the circle.
            KtFlatShot.Shot f = KtFlatShot.View(m, az, el, hid); // hình chiếu đủ → cắt vùng tròn
            if (f.Error != null) { err = f.Error; return null; }
            // The stored divisor is n/k (see ViewDetailCmd), so inv = k/n. With n=10 and k=2, inv
            // is 0.2, and a 50-unit projected segment is 5 units in the parent view and 10 in the
            // detail.
            double inv = 1.0 / k;
            List<Entity> bs = new();
            Layer hidL = null;
            void Add(double[] s, Layer ly)
            {
                // Cắt đoạn bởi đường tròn bán kính r tâm (cx,cy).
                double px = s[0] - cx, py = s[1] - cy, dx = s[2] - s[0], dy = s[3] - s[1];
                // The point P(t) = p + t·d lies on the circle when A·t² + B·t + C = 0, with p
                // measured from the circle centre and t from 0 to 1 along the segment.
                double A = dx * dx + dy * dy, B = 2 * (px * dx + py * dy), C = px * px + py * py - r * r;
                double t0 = 0, t1 = 1;
                // A zero-length segment is kept only when its point is inside or on the circle (C
                // ≤ 0).
                if (A < 1e-18) { if (C > 0) return; }
                else
                {
                    double disc = B * B - 4 * A * C;
                    // A line that misses the circle or only touches it yields no piece.
                    if (disc <= 0) return;
                    double sq = Math.Sqrt(disc);
                    double a1 = (-B - sq) / (2 * A), a2 = (-B + sq) / (2 * A);
                    // Example: relative ends (-20,0) and (20,0) with r=10 give A=1600, B=-1600,
                    // C=300, disc=640000 and sq=800. So a1=0.25 and a2=0.75, which clips the
                    // segment to x from -10 to 10.
                    t0 = Math.Max(0, a1); t1 = Math.Min(1, a2);
                    // A segment wholly outside the circle along its own line ends up with t1 ≤ t0
                    // and is dropped.
                    if (t1 - t0 < 1e-9) return;
                }
                // Output is relative to the circle centre, so the block origin is the detail
                // centre, and it is scaled by inv.
                Line ln = new(new XYZ((px + dx * t0) * inv, (py + dy * t0) * inv, 0), new XYZ((px + dx * t1) * inv, (py + dy * t1) * inv, 0));
                if (ly != null) ln.Layer = ly;
                bs.Add(ln);
            }
            foreach (var s in f.Seen) Add(s, null);
            // The hidden-line layer is requested only when there are hidden segments.
            if (f.Hidden.Count > 0) { hidL = HiddenLayer(doc); foreach (var s in f.Hidden) Add(s, hidL); }
            bs.Add(new Circle { Center = XYZ.Zero, Radius = r * inv }); // vành tròn
            return bs;
        }

        // Bấm chọn hình chiếu cha → vùng chi tiết (tâm + bán kính) → tạo khối chi tiết; đổi hình
        // cha hoặc bán kính thì VIEWUPDATE hoặc VIEWUPDATEAUTO.
        private static IEnumerable<Ask> ViewDetailCmd(ScriptCtx c)
        {
            // Steps: pick a base view, then the centre, radius, factor, label and placement point.
            // The command then builds the block and the markers. Radius and factor are remembered
            // under vdet_r and vdet_k.
            yield return c.Pick("HÌNH CHI TIẾT: chọn hình chiếu cha (VIEWBASE)",
                e => e is Insert ic && Kx.Has(ic, ViewBaseApp) ? null : "không phải hình chiếu");
            if (c.R.None || c.R.Ent == null) yield break;
            Insert pi = (Insert)c.R.Ent;
            List<object> bv = Kx.Values(pi, ViewBaseApp);
            if (bv.Count < 6) yield break;
            double az = Convert.ToDouble(bv[1], CultureInfo.InvariantCulture),
                   el = Convert.ToDouble(bv[2], CultureInfo.InvariantCulture),
                   n = Convert.ToDouble(bv[3], CultureInfo.InvariantCulture);
            bool hid = Convert.ToInt32(bv[4], CultureInfo.InvariantCulture) == 1;
            yield return c.Point("tâm vùng chi tiết");
            if (c.R.None) yield break;
            XY ctr = c.R.P;
            yield return c.Number("bán kính vùng", c.Mem("vdet_r", 10), ctr, true);
            // A zero, negative or NaN radius cancels the command, because !(x > 0) is also true
            // for NaN.
            if (c.R.None || !(c.R.Num > 0)) yield break;
            double rp = c.R.Num; c.SetMem("vdet_r", rp);
            yield return c.Number("phóng so với hình cha (×)", c.Mem("vdet_k", 2), null);
            if (c.R.None) yield break;
            // A factor that isn't positive falls back to 2.
            double k = c.R.Num > 0 ? c.R.Num : 2; c.SetMem("vdet_k", k);
            // Labels already used by details in the document (index 8) are skipped, and the first
            // free letter from A to Z is suggested. When all 26 are taken, the suggestion stays
            // "A".
            HashSet<string> usedLb = new(c.Doc.Entities.OfType<Insert>().Where(e => Kx.Has(e, ViewDetailApp))
                .Select(e => Convert.ToString(Kx.Values(e, ViewDetailApp).ElementAtOrDefault(8))));
            string lb0 = "A";
            for (char _a = 'A'; _a <= 'Z'; _a++) if (!usedLb.Contains(_a.ToString())) { lb0 = _a.ToString(); break; }
            yield return c.Text("tên hình chi tiết", lb0);
            if (c.R.None) yield break;
            // A blank reply takes the suggested label.
            string lb = (c.R.Text ?? "").Trim(); if (lb.Length == 0) lb = lb0;
            yield return c.Point("điểm đặt hình chi tiết (tâm)");
            if (c.R.None) yield break;
            XY dst = c.R.P;
            Model3D m = KtFlatShot.Live(c.Doc, out string be);
            if (m == null) { c.Note(be); yield break; }
            double[] box = KtFlatShot.View(m, az, el, false).Box();
            if (box == null) { c.Note("Hình cha không có nét"); yield break; }
            // The picked circle is mapped from parent drawing units to projection units around the
            // box centre. Example: insert at (100,100), centre (105,102), n=10 and box centre
            // (0,0) give (50,20). rbLen = rp·n, and rkk = n/k.
            double ren = (ctr.X - pi.InsertPoint.X) * n + (box[0] + box[2]) / 2,
                   reN = (ctr.Y - pi.InsertPoint.Y) * n + (box[1] + box[3]) / 2,
                   rbLen = rp * n, rkk = n / k;
            // The flag is set first, so that ViewFollow will find this view later.
            MarkHasViews(c.Doc);
            // The block starts empty and the insert is tagged before DetailEnts reads those tags
            // back, which is the same path RebuildViews uses.
            Insert ds = MakeShotBlock(c, NextBlockName(c.Doc, "DETAIL"), new List<Entity>(), dst);
            // The order of the values must match the indexes DetailEnts and the label scan read:
            // tag, az, el, cx, cy, r, divisor, hidden flag, label.
            Kx.Set(ds, ViewDetailApp, "v1", az, el, ren, reN, rbLen, rkk, (short)(hid ? 1 : 0), lb);
            List<Entity> bs = DetailEnts(c.Doc, m, ds, out string derr);
            if (bs == null) { c.Note(derr); yield break; }
            foreach (Entity e in bs) ds.Block.Entities.Add(e);
            // Text is 2.5 high, multiplied by KtScale when the current space is model space.
            double ts = 2.5 * (ReferenceEquals(c.Ed.Space, c.Doc.ModelSpace) ? KtDoors.KtScale(c.Doc) : 1);
            // ĐẦU "vòng tròn + ghi chú tỉ lệ" trên hình chiếu cha: entity THƯỜNG, gắn cờ
            // LORLEFEN_VIEWDETAIL_DAU ⇒ tự cập nhật hình chiếu KHÔNG đụng; dựng MỘT lần.
            List<Entity> dau = new()
            {
                OnLayer<Circle>(c, new Circle { Center = new XYZ(ctr.X, ctr.Y, 0), Radius = rp }),
                OnLayer<TextEntity>(c, new TextEntity { Value = lb, Height = ts, InsertPoint = new XYZ(ctr.X + rp * 0.75, ctr.Y + rp * 0.75, 0) }),
                OnLayer<TextEntity>(c, new TextEntity { Value = "CHI TIẾT " + lb + " (1:" + F(rkk) + ")", Height = ts,
                    InsertPoint = new XYZ(dst.X - rbLen / rkk, dst.Y - rbLen / rkk - ts * 1.8, 0) }),
            };
            // Each marker is tagged with the label, so ViewFollow's filter ignores edits to it.
            foreach (Entity e in dau) Kx.Set(e, "LORLEFEN_VIEWDETAIL_DAU", lb);
            // The detail insert and its markers are added in one undo step.
            c.Ed.AddEntities(new[] { (Entity)ds }.Concat(dau).ToList(), "Hình chi tiết " + lb);
            c.Note("Hình chi tiết " + lb + " tỉ lệ 1:" + F(rkk) + " (" + bs.Count + " nét) — VIEWUPDATE dựng lại theo mô hình");
        }

        // ═══════ ACAD4 ═══════
        private static void RegAcad4()
        {
            // Each entry gives the command name, a display title, space-separated aliases and the
            // handler.
            Reg("ISOLATEOBJECTS", "CÔ LẬP ĐỐI TƯỢNG", "ISOLATEOBJECTS ISOLATE", IsolateCmd);
            Reg("HIDEOBJECTS", "ẨN ĐỐI TƯỢNG", "HIDEOBJECTS HH", HideObjCmd);
            Reg("UNISOLATEOBJECTS", "THÔI CÔ LẬP", "UNISOLATEOBJECTS UNHIDE ENDISOLATE HR", UnisolateCmd);
            Reg("REDRAW", "VẼ LẠI", "REDRAW REDRAWALL R RA", RedrawCmd);
            Reg("-OSNAP", "BẮT ĐIỂM (DÒNG LỆNH)", "-OSNAP -OS", OsnapCli);
            Reg("-PAN", "TRƯỢT (DÒNG LỆNH)", "-PAN", PanCli);
            Reg("-ARRAY", "MẢNG (DÒNG LỆNH)", "-ARRAY -AR", ArrayCli);
            Reg("3DPOLY", "ĐA TUYẾN 3D", "3DPOLY 3P", Poly3dCmd);
            Reg("3DFACE", "MẶT 3D", "3DFACE 3F", Face3dCmd);
        }

        private static IEnumerable<Ask> IsolateCmd(ScriptCtx c)
        {
            // Isolation replaces any hidden set, so only one of the two modes is active at a time.
            yield return c.Select(L("chọn đối tượng cần cô lập", "Select objects:"));
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            Scene sn = c.Ed.Cs.Scene;
            sn.ObjHidden = null;                                      // thay thế ẩn trước
            // Entities are matched by reference, not by Equals.
            sn.ObjOnly = new HashSet<object>(c.R.Sel, ReferenceEqualityComparer.Instance);
            c.SetSelection(new List<Entity>());
            c.Ed.Redraw();
            c.Note(L(c.R.Sel.Count + " đối tượng được cô lập (UNISOLATEOBJECTS = hiện lại)", c.R.Sel.Count + " object(s) isolated."));
        }

        private static IEnumerable<Ask> HideObjCmd(ScriptCtx c)
        {
            yield return c.Select(L("chọn đối tượng cần ẩn", "Select objects:"));
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            Scene sn = c.Ed.Cs.Scene;
            // While isolation is active, hiding means removing the objects from the shown set.
            // Otherwise they are added to a hidden set that is created when needed.
            if (sn.ObjOnly != null) { foreach (Entity e in c.R.Sel) sn.ObjOnly.Remove(e); } // bớt khỏi Cô lập
            else
            {
                sn.ObjHidden ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (Entity e in c.R.Sel) sn.ObjHidden.Add(e);
            }
            c.SetSelection(new List<Entity>());
            c.Ed.Redraw();
            c.Note(L(c.R.Sel.Count + " đối tượng được ẩn (UNISOLATEOBJECTS = hiện lại)", c.R.Sel.Count + " object(s) hidden."));
        }

        private static IEnumerable<Ask> UnisolateCmd(ScriptCtx c)
        {
            Scene sn = c.Ed.Cs.Scene;
            // Both sets are cleared, and the message says whether anything had been isolated or
            // hidden.
            bool had = sn.ObjOnly != null || sn.ObjHidden != null;
            sn.ObjOnly = null; sn.ObjHidden = null;
            c.Ed.Redraw();
            c.Note(had ? L("Đã hiện lại mọi đối tượng", "Objects unisolated.") : L("Không có đối tượng nào đang ẩn", "No objects isolated."));
            yield break;
        }

        private static IEnumerable<Ask> RedrawCmd(ScriptCtx c)
        {
            c.Ed.Redraw();
            yield break;
        }

        private static IEnumerable<Ask> OsnapCli(ScriptCtx c)
        {
            int cur = c.C.OsMode;
            List<string> names = new();
            // Bit b of OsMode stands for OsNames[b]. Names are shown with only the first letter
            // capitalised, so "END" becomes "End".
            for (int b = 0; b < OsNames.Length; b++) if ((cur & (1 << b)) != 0) names.Add(OsNames[b].Substring(0, 1) + OsNames[b].Substring(1).ToLowerInvariant());
            c.Note("Current osnap modes: " + (names.Count > 0 ? string.Join(",", names) : "None"));
            yield return c.Text(L("danh sách kiểu bắt điểm (END,MID,CEN… / NONE)", "Enter list of object snap modes:"), string.Join(",", names));
            if (c.R.None) yield break;
            int m = 0;
            foreach (string tok in c.R.Text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Leading underscores are stripped and case is ignored. NONE, NON or OFF clears
                // the modes gathered so far, but later tokens still add, so "END,NONE,MID" leaves
                // only MID.
                string t = tok.Trim().TrimStart('_').ToUpperInvariant();
                if (t == "NONE" || t == "NON" || t == "OFF") { m = 0; continue; }
                int? bit = Osnap.Parse(t);
                // An unknown mode stops the command without changing OsMode.
                if (bit == null) { c.Note(L("Không biết kiểu bắt điểm " + tok, "Invalid object snap mode: " + tok)); yield break; }
                m |= bit.Value;
            }
            c.C.OsMode = m;
            // Snapping is on exactly when at least one mode is set.
            c.C.SnapOn = m != 0;
        }

        // -PAN dòng lệnh: điểm gốc + điểm thứ hai = độ dời; Enter ở điểm thứ hai thì điểm gốc là độ dời.
        private static IEnumerable<Ask> PanCli(ScriptCtx c)
        {
            // The view centre moves against the displacement, so the drawing appears to shift by
            // it. Example: a displacement of (10,0) moves the centre 10 units left.
            yield return c.Point(L("điểm gốc hoặc độ dời", "Specify base point or displacement:"));
            if (c.R.None) yield break;
            XY b = c.R.P;
            yield return c.Point(L("điểm thứ hai", "Specify second point:"), b);
            double dx, dy;
            if (c.R.None) { dx = b.X; dy = b.Y; }
            else { dx = c.R.X - b.X; dy = c.R.Y - b.Y; }
            ViewXf v = c.View;
            // The window keeps the current world width and height (W/K by H/K), so the zoom level
            // is unchanged.
            double vw = v.W / v.K, vh = v.H / v.K;
            double cx = v.Cx - dx, cy = v.Cy - dy;
            c.ZoomWindow(cx - vw / 2, cy - vh / 2, cx + vw / 2, cy + vh / 2);
        }
}
