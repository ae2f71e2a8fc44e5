using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using TorvoLia;

using System.Runtime.CompilerServices;

namespace Dalmerix.Studio
{
    /// <summary>Công cụ Mặt bằng tổng thể → lắp vào Ribbon Studio (KtMbtdTab.BuildInto gọi
    /// hai hàm này). Mỗi lần chạy là một lần tính MỚI toàn bộ: đa giác NHÀ từ chổ PGAN/PGOP
    /// (Vẽ tự động → Hoàn thiện), kích thước + ghi chú từ PLANII, mặt cắt từ dòng MCAT
    /// "A-A,x0,y0,x1,y1,offsets,bước" — không lưu trạng thái giữa hai lần, nên sửa giữa chừng
    /// hay chạy lại không bao giờ chồng lên kết quả cũ.</summary>
    public static partial class KtMbtd
    {
        static KtMbtd()
        {
            InitHooks();
        }

        private static void InitHooks()
        {
            PostFloor.Add(M2PostFloor);
            PostDraw.Add(M2PostDraw);
        }

        private static void RunHooks(List<Action<DrawInfo>> hooks, DrawInfo di, string what)
        {
            // Iterates over a copy so a hook that changes the list does not break the loop.
            foreach (Action<DrawInfo> hook in hooks.ToList())
            {
                try
                {
                    hook(di);
                }
                catch (Exception x)
                {
                    RibbonUi.Log("MBTD " + what + ": " + x);
                    di.Info.Add(what + ": lỗi - " + x.Message);
                }
            }
        }

        private static string Section(Ctx c, string name, double[] p1, double[] p2, double[] vv, double[] pz, List<double[]> offs, string fsteps, List<double[]> row = null)
        {
            // Đa giác = phần tương giao PHÒNG của đường MCAT với nhà (dương vào trong) — cùng quy
            // tắc mũi tên ⇒ cùng met như KtSection
            var u = new KtSection.In()
            {
                V = KtSection.ElevV(name, fsteps),
                P1 = p1,
                P2 = p2,
                VV = vv,
                PZ = pz
            };
            double b = vv[1];
            double d = -vv[0];
            // Picks as start point the end with the smaller projection on (b, d), the direction
            // perpendicular to the view vector, so marks run the same way whichever end was given
            // first.
            double[] a = ((p1[0] * b) + (p1[1] * d) < (p2[0] * b) + (p2[1] * d)) ? p1 : p2;
            double len = Math.Sqrt(((p2[0] - p1[0]) * (p2[0] - p1[0])) + ((p2[1] - p1[1]) * (p2[1] - p1[1])));
            double[] mk = MarkRange(c, 0, p1, p2, a, b, d, new double[2]);
            // Mũi tên = biên PHÒNG, theo đúng met (hướng sang trái + dấu xoay mũi tên) mà khối
            // tra lại → cả băng đều tra ra "biên phòng"
            if (mk != null)
            {
                u.Set("mark",
                    R(mk[0]) + " " + R(mk[1]));
            }

            var row2 = Put(c, u, "Mặt cắt", row);
            if (row2 != null)
            {
                // A non-null result from Put is returned at once and no section marks are placed.
                return row2;
            }
            // The section letter is the text before the first '-', so "A-A" yields "A".
            string arch = name.Split('-')[0].Trim();
            var made = new List<Entity>();
            for (int i = 0; i < offs.Count; i++)
            {
                double[] o = offs[i];
                double[] mg = MarkRange(c, i + 1, p1, p2, a, b, d, o);
                // When MarkRange gives no range the mark spans the whole cut line, from 0 to its
                // length.
                double sT = mg != null ? mg[0] : 0.0;
                double sC = mg != null ? mg[1] : len;
                made.AddRange(KtSection.MarkAt(c.Doc, a[0] + o[0] + (sT * b), a[1] + o[1] + (sT * d), b, d, vv[0], vv[1], sC - sT, arch));
            }

            if (made.Count > 0)
            {
                c.Ed.AddEntities(made, "Ký hiệu cắt");
            }
            return null;
        }

        private static string Tang(Ctx c)
        {
            // Mặt bằng vừa dựng (MbtdCmds lưu khi dựng) chứa từng tầng, tên P# mỗi tầng và
            // ranh phòng. Các giá trị lấy từ đây mới tra ra tầng đúng ở cả mặt cắt dọc (HIEN/SAN
            // quay lại NHÀ 0 thay vì look_byname phải đoán P# theo số mục ZINDEX — ~60% thấp hơn) và ngang
            // (chia tầng TRONG cell). Trở lại mặt bằng cũ ⇒ TANG rỗng, tra look_byname như trước.
            var src = MbtdCmds.dStoreys;
            // An empty or missing storey list means no plan was built here, so storeys are left
            // alone and null is returned.
            if (src == null || src.Count == 0)
            {
                return null;
            }
            Project prj = KcCad.Load(c.Doc);
            List<Storey> cur = Storeys.Get(prj);
            var ours = KcCad.OwnStoreys(prj);
            // Cao tầng đặt tay (NGTANG) hoặc khai báo tầng do mình KHÔNG dựng (cao sàn đo mặt hoàn thiện thật) ⇒
            // không ghi đè: sửa mềm mong manh, nên giữ nguyên và nói
            if (cur.Any(t => t.HasRegion && !ours.Contains(KcCad.StoreySig(t))))
            {
                return "Bản vẽ đã khai báo tầng (TANG) khác — giữ nguyên; MCAT cắt theo khai báo đó (muốn dùng cao tầng của mặt bằng vừa vẽ: sửa bằng TANG).";
            }
            // Clones are stored so later edits to the project storeys do not alter the plan's own
            // list.
            Storeys.Set(prj, src.Select(t => t.Clone()).ToList());
            // Ghi dấu vào chính tầng vừa VIẾT — tách MbtdStoreys → chủ (HVAC cũng tự nhảy lên chủ, Ribbon.cs).
            prj.S["mbtd_tang"] = string.Join("~", src.Where(t => t.HasRegion).Select(KcCad.StoreySig));
            KcCad.Save(c.Ed, prj);
            return "Đã khai báo " + src.Count(t => t.HasRegion) + " tầng (TANG): " + string.Join(", ", src.Select(t => t.Name + " " + Dwg.FmtElev(t.Elev))) + " — MCAT cắt đúng cao từng tầng.";
        }

        private static string Roof(Ctx c)
        {
            // Mặt bằng vừa dựng + các ô GỐC (đang sửa ở PLDUYET) ⇒ dựng mái. Trống là thôi —
            // mặt bằng thiết bị không có tầng nhà. Mỗi tầng tính trên PHẦN NHÀ HOÀN THIỆN của
            // chính tầng đó; tầng trên không có riêng nhà ⇒ mái riêng của tầng dưới (dòng 'ban công').
            TorvoLia.PlanState.Load();
            TorvoLia.PgOpt o = TorvoLia.PlanState.Opt;
            TorvoLia.PgPlan plan = MbtdCmds.dPlan;
            List<Storey> src = MbtdCmds.dStoreys;
            // Nothing is built when the plan options, the plan or its floors are missing, or when
            // there are fewer storeys than plan floors; src is indexed by floor number below, so
            // this check keeps every src[f] and src[af] in range.
            if (o == null || plan == null || plan.Floors.Count == 0 || src == null || src.Count < plan.Floors.Count)
            {
                return null;
            }
            TorvoLia.PgFree fr = TorvoLia.PlanState.Editing ? TorvoLia.PlanState.Edit : null;
            // Hướng dốc nhà mái = ĐÚNG mặt bằng vừa dựng (quay Studio ⇒ quay mái theo, không tra chéo)
            double ux = MbtdCmds.dUx;
            double uy = MbtdCmds.dUy;
            double vx = -uy;
            double vy = ux;
            var jobs = new SortedDictionary<int, List<Tuple<List<RP>, RoofOpt>>>();

            void AddJob(int floor, List<RP> poly, RoofOpt opt)
            {
                if (!jobs.TryGetValue(floor, out var list))
                {
                    list = new List<Tuple<List<RP>, RoofOpt>>();
                    jobs[floor] = list;
                }
                list.Add(Tuple.Create(poly, opt));
            }

            if ((fr != null))
            {
                // Mái tùy chỉnh (ElemID 'ROOF:…') vẽ tay giữa chừng: nở y hệt VeNhanh (no mái + chái).
                for (int f = 0; f < fr.Floors.Count && f < plan.Floors.Count; f++)
                {
                    if (fr.Floors[f].Elems == null || !fr.Floors[f].Elems.Any(q => q.Kind == "ROOF"))
                        continue;
                    foreach (ElemRoofOut u in ElemGeo.Build(fr, f, plan.Floors[f]).Roofs)
                    {
                        var ro = new RoofOpt();
                        ro.SetKind(u.Kind);
                        // Kind 3 never keeps a gable, whatever the element says.
                        ro.Gable = u.Gable && u.Kind != 3;
                        ro.Struct = o.RoofStruct;
                        if (u.Kind == 4)   // dồn: thép tỷ lệ Studio, chái quay theo mặt bằng
                        {
                            // Rotates the fall direction from plan axes into drawing axes using
                            // the basis (ux, uy) and its perpendicular (vx, vy) = (-uy, ux).
                            ro.Fx = u.FallX * ux + u.FallY * vx;
                            ro.Fy = u.FallX * uy + u.FallY * vy;
                            ro.NoWalls = !u.Gable;
                        }
                        // A pitch of zero or less and a negative overhang leave the RoofOpt
                        // defaults in place.
                        if (u.Pitch > 0)
                            ro.Pitch = u.Pitch;
                        if (u.Over >= 0)
                            ro.Over = u.Over;
                        ro.Ped = o.Style == 1;   // Cổ điển: cả NỀN theo BMTIT
                        // Wall base is the storey elevation scaled by 1000 plus the element's own
                        // Z; an elevation of 3.2 with Z 0 gives 3200.
                        ro.ZWall = (src[f].Elev * 1000.0) + u.Z;
                        // Below is true for every floor except the top one of the plan.
                        ro.Below = f + 1 < plan.Floors.Count;
                        AddJob(f, u.Poly.Select(q => new RP(q[0], q[1])).ToList(), ro);
                    }
                }
            }

            if (o.Roof > 0)
            {
                int af = PlanGen.RoofFloor(fr, plan);
                // The whole-house roof is added only when no hand-drawn roof job already exists
                // for that floor, so custom roofs take precedence.
                if (af >= 0 && !jobs.ContainsKey(af))
                {
                    // Nhà mái theo SÀN HOÀN THIỆN của tầng dưới (= nền CÔNG TRÌNH sàn trên): ô NỘI
                    // chưa đủ chừa phần nhà thọc vào dải công trình — dầm mái và cột đỡ sẽ cắm thẳng
                    // vào tường NHÀ. Công trình TRÊN vẫn rời TRONG (nếu không thì depth 0 ⇒ mái trên
                    // thừa công trình ⇒ bóng, cột mọc ra ngoài): nhà nải rộng đủ để 2 mép lật, co
                    // rồi ĐỢ lại bằng công trình TRÊN — tầng dưới có thì khóp với chứ sao
                    var pieces = new List<double[]>();
                    foreach (var cel in plan.Floors[af].Cells.Where(x => !x.Air))
                    {
                        pieces.Add(new double[] { cel.X0, cel.Y0, cel.X1, cel.Y1 });
                    }

                    pieces.AddRange(ElemGeo.RoofRects(fr, af));
                    // Footprints are merged from solid cells plus element roof rectangles; the 600
                    // is passed through unchanged to RoofGeo.Footprint.
                    foreach (var pv in RoofGeo.Footprint(pieces, 600))
                    {
                        var ro = new RoofOpt();
                        ro.SetKind(o.Roof);
                        ro.Gable = o.RoofGable;
                        ro.Struct = o.RoofStruct;
                        if (o.RoofPitch > 0)
                        {
                            ro.Pitch = o.RoofPitch;
                        }

                        if (o.RoofOver >= 0)
                        {
                            ro.Over = o.RoofOver;
                        }

                        if (o.House == 1)
                        {
                            ro.Bfx = -vx;
                            ro.Bfy = -vy;
                        }

                        ro.Ped = o.Style == 1;   // Cổ điển: cả NỀN theo BMTIT
                        // Wall base is taken from the storey above af, clamped to the last storey;
                        // with elevation 3.0 this gives 3000, the factor 1000 matching the scaling
                        // used at ZWall for custom roofs.
                        ro.ZWall = src[Math.Min(af + 1, src.Count - 1)].Elev * 1000.0;
                        AddJob(af, pv, ro);
                    }
                }
            }

            if (jobs.Count == 0)
            {
                return null;
            }
            var outs = new List<string>();
            foreach (KeyValuePair<int, List<Tuple<List<RP>, RoofOpt>>> kv in jobs)
            {
                var ht = src[kv.Key];
                var old = new List<Entity>();
                foreach (LwPolyline p in c.Doc.Entities.OfType<LwPolyline>())
                {
                    string[] g = KtRoof.Tag(p);
                    // Only polylines whose tag starts with "SRC" and has at least two fields are
                    // candidate roof sources; anything else is skipped.
                    if (g == null || g.Length < 2 || g[0] != "SRC")
                    {
                        continue;
                    }

                    RoofOpt ro = RoofOpt.Parse(g[1]);
                    // Chỉ đa giác của Studio: (Mái) do người vẽ tay + tọa độ MỘC ở góc bản vẽ là
                    // chung, cùng ===FALL. Dấu 'MBTD' trong ===FALL (vẽ kèm) quyết định.
                    if (ro == null || !ro.Mbtd)
                    {
                        continue;
                    }

                    RP ctr = RoofGeo.Centroid(RoofGeo.Clean(KtRoof.Pts(p)));
                    // A tagged roof is deleted only when its centroid lies inside this storey's
                    // box (X0..X1, Y0..Y1), so rebuilding one floor leaves the roofs whose centre
                    // falls in another storey's box untouched.
                    if (ctr.X < ht.X0 || ctr.X > ht.X1 || ctr.Y < ht.Y0 || ctr.Y > ht.Y1)
                    {
                        continue;
                    }
                    // Chỉ xóa mái CỦA ĐÚNG tầng này (tâm nằm trong nhà tầng). Dựng lại tầng
                    // dưới KHÔNG đụng mái tầng trên; để xóa vết cũ trên đáy man thì chạy
                    // lại MCAT (hoặc MBTD) từ dưới lên: F2 sẽ xóa mái của f2, F1 mái f1.
                    string h = p.Handle.ToString("X");
                    old.Add(p);
                    // Also removes every entity tagged "VE" whose second field equals this roof's
                    // handle in hex, so the drawn parts go together with their source polyline.
                    old.AddRange(c.Doc.Entities.Where(x =>
                    {
                        string[] q = KtRoof.Tag(x);
                        return q != null && q.Length > 1 && q[0] == "VE" && q[1] == h;
                    }));
                }
                // Old roofs of the floor are deleted before its new jobs are drawn, one floor at a
                // time in ascending order because jobs is a SortedDictionary.
                if (old.Count > 0)
                {
                    c.Ed.Delete(old);
                }
                outs.AddRange(kv.Value.Select(job => DrawRoof(c, job, src[kv.Key])));
            }

            return string.Join("\n  ", outs);
        }

        /// <summary>Móc rườm nhỏ vào thư mục chung TRƯỚC vòng tầng (truy vấn Scan một lần/thư viện).</summary>
        public static void PrefetchLibs(bool furn)
        {
            try
            {
                var subs = new List<string> { "door", "window", "glass", "construction" };
                if (furn)
                {
                    try
                    {
                        // A failure reading the furniture catalogue is swallowed so doors,
                        // windows, glass and construction are still prefetched.
                        subs.AddRange(TorvoLia.FurnCat.Cached().Select(r => r.File));
                    }
                    catch { }
                }
                KtDoors.Prefetch(subs);
            }
            catch (Exception x)
            {
                RibbonUi.Log("MBTD doc truoc thu vien: " + x.Message);
            }
        }
    }
}
