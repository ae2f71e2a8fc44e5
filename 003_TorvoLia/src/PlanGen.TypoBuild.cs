/*
 * Builds a townhouse plan from one typology candidate and holds the static tables and small data
 * classes used by the typology and free-design generators. TyBuild places one stair core box
 * against a side wall and copies it to every level. It then turns each level's band rectangles
 * into boxes, optionally carves a WC and store under the ground-floor stair, and rejects the plan
 * if any level has overlapping boxes. After a first FreeBuild it adjusts openings, clamping them
 * against that built geometry. It then sets the grid, builds again and labels the result with a
 * key and summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public static partial class PlanGen
{
    // Townhouse from the typology generator: U stair (or a stair wound round a lift) against one side wall,
    // rooms from the candidate's bands in the rest; optional lightwell and WC/store under the stair.
    private static PgPlan TyBuild(TyG g, TyCand c, bool mir)
    {
        // Every box below takes its Id from f.Next in creation order, so the ground-floor core
        // gets the first id drawn here.
        PgFree f = FreeNew(g.O);
        int nf = g.O.Levels.Count;
        // Core X span depends on the mirror: with W=5000 and Cx=2800 it is 2800..5000 unmirrored
        // and 0..2200 mirrored, the same 2200 width on the opposite wall. It spans Y from the
        // candidate's Cs to Cs+Sd. SKind is 5 with a lift and 3 (StairKind.Uturn) without.
        PgBox core = new PgBox { Kind = "THANG", SKind = g.Lift ? 5 : 3, STurn = g.Turn,
            SRot = mir ? 2 : 0, X0 = mir ? 0 : g.Cx, X1 = mir ? g.W - g.Cx : g.W, Y0 = c.Cs, Y1 = c.Cs + g.Sd,
            SW = g.SW, SB = g.SB, SLand = g.SLand, SGap = 100 };
        core.Id = f.Next++;
        // With a lift the square shaft side is LW; without one the K180 setting is applied
        // instead.
        if (g.Lift) { core.SLiftD = core.SLiftW = g.LW; }       // lift shaft
        else FreeSetK180(core, g.K180);
        core.SMir = false;                                      // rise tries climbing +Y first; Y-mirror reverses
        // Only the rise direction of FS is checked here; the geometry is not kept, but its side
        // effect on core.SMir is.
        PgFreeStair FS = FreeStairGeo(core, g.O, g.H, 1);       // rise-direction state lives in core.SMir
        // If the run does not climb toward +Y (start Y not below end Y, equal included), SMir is
        // flipped and the geometry recomputed.
        if (!(FS.SY < FS.EY)) { core.SMir = true; FS = FreeStairGeo(core, g.O, g.H, 1); }
        core.Link = core.Id;                                    // the cores of all levels are linked to the first one
        for (int F = 0; F < nf; F++)
        {
            // Bands are the candidate's precomputed rooms for this level.
            var bands = c.Floors[F];
            // A mirrored plan regenerates the bands with the mirror flag, asking for the
            // under-stair layout only on level 0 when the candidate has one. A null from either
            // source rejects the whole plan.
            if (mir) bands = TyFloor(g, F, c.Cs, c.Gt, true, F == 0 && c.Und, out _);
            if (bands == null) return null;
            // Level 0 holds the core object itself, so changes made to core later (FreeSetUnder)
            // reach the ground-floor box; upper levels get copies made now.
            PgBox cb = F == 0 ? core : core.Clone();
            // Copies need their own ids; the original keeps the id taken at creation.
            if (F > 0) cb.Id = f.Next++;
            f.Floors[F].Boxes.Add(cb);
            foreach (var b in bands!)
            {
                // Band fields map directly: K to Kind, E to the exterior flag, and the rectangle
                // corners.
                PgBox bx = new PgBox { Kind = b.K, X0 = b.X0, Y0 = b.Y0, X1 = b.X1, Y1 = b.Y1, Ext = b.E };
                bx.Id = f.Next++;
                if (b.N is not null) bx.Name = b.N;
                // -1 is a placeholder that the lightwell linking pass replaces.
                if (b.K == "GT") bx.Link = -1;                  // lightwells are linked across levels below
                f.Floors[F].Boxes.Add(bx);
            }
        }
        TyU under = null;
        if (c.Und)
        {
            // The under-stair layout is sized with the ground floor's height; if it cannot fit,
            // the candidate is dropped.
            under = TyUnder(g.O, core, FreeFloorH(f, 0));
            if (under == null) return null;
            // Set on the core object after the upper copies were made, so it is applied to the
            // level-0 core box.
            FreeSetUnder(core, under.Spec);
        }
        // first stays 0 until the first placeholder box is met in level order, then box order.
        // That box's Id becomes the Link of every lightwell, itself included. With no lightwells
        // nothing changes.
        int first = 0; foreach (var fl0 in f.Floors) foreach (PgBox b in fl0.Boxes.Where(b => b.Link == -1)) { if (first == 0) first = b.Id; b.Link = first; } // link the lightwell set
        // An overlap on any single level rejects the candidate.
        for (int F = 0; F < nf; F++)
            if (FreeOverlaps(f, F).Count > 0) return null;
        // The plan built here serves only as wall geometry for FreeOpenFit below. Edits are made
        // to the source openings in f and take effect in the second build.
        f.DoorVer = 0; FreeOwnDoors(f);
        var built = FreeBuild(f);
        for (int F = 0; F < nf; F++)
        {
            var ff = f.Floors[F];
            // Iterates over a copy because windows may be removed from ff.Opens inside the loop.
            foreach (var q in ff.Opens.ToList())
            {
                if (q.Kind == "CUASAU") q.Kind = "CUABC";
                // A window near a THO box that is also near a PHOI or GIAT box is deleted, using
                // TyAt's 300 mm tolerance.
                if (q.Kind.StartsWith("SO") && TyAt(ff, q, "THO") && (TyAt(ff, q, "PHOI") || TyAt(ff, q, "GIAT"))) { ff.Opens.Remove(q); continue; }
                if (q.Kind == "CUA" && q.Width < 800) { q.Width = 800; FreeOpenFit(built.Floors[F], q); } // doors are at least 800 wide, clamped to their wall
            }
            // Each room with one of these two names is matched to a host kind: THO for the second
            // name, PN for the first.
            foreach (var rm in ff.Boxes.Where(b => b.Name == "Phòng làm việc" || b.Name == "Kho đồ thờ").ToList())
            {
                string host = rm.Name == "Kho đồ thờ" ? "THO" : "PN";
                // A room counts as having a door if any non-window opening lies within 150 of one
                // of its edges and strictly inside that edge's span. For example, with a room at X
                // 0..3000, Y 4000..6000, an AlongX opening at X=1500, Y=4100 qualifies.
                if (ff.Opens.Any(q => !q.Kind.StartsWith("SO") && (q.AlongX
                    ? (Math.Abs(q.Y - rm.Y0) < 150 || Math.Abs(q.Y - rm.Y1) < 150) && q.X > rm.X0 && q.X < rm.X1
                    : (Math.Abs(q.X - rm.X0) < 150 || Math.Abs(q.X - rm.X1) < 150) && q.Y > rm.Y0 && q.Y < rm.Y1))) continue; // already has a door on its boundary
                // The host must be an interior box of the host kind sharing the room's left or
                // right wall within 1 mm and overlapping it in Y by more than 1 mm. Neighbours
                // above or below in Y are not considered.
                PgBox host2 = ff.Boxes.FirstOrDefault(b => b.Kind == host && !b.Ext
                    && ((Math.Abs(b.X1 - rm.X0) < 1 || Math.Abs(b.X0 - rm.X1) < 1) && b.Y0 < rm.Y1 - 1 && rm.Y0 < b.Y1 - 1));
                // With no such neighbour the room is left without an added door.
                if (host2 != null)
                {
                    bool hx = Math.Abs(host2.X1 - rm.X0) < 1;
                    // The door sits on the shared wall at the middle of the Y overlap. For
                    // example, a room at Y 3000..5000 beside a host at Y 2000..4000 gets its door
                    // at Y=3500, opening toward +X when the host is on the X0 side.
                    var qq = new PgFreeOpen { Kind = "CUA", AlongX = false, X = hx ? rm.X0 : rm.X1, Y = (Math.Max(rm.Y0, host2.Y0) + Math.Min(rm.Y1, host2.Y1)) / 2.0, Width = 800, Into = hx ? 1 : -1, Hinge = 1 };
                    FreeOpenFit(built.Floors[F], qq); ff.Opens.Add(qq);
                }
            }
            // A dressing room beside an exterior bedroom gets its door from that bedroom.
            foreach (var rm in ff.Boxes.Where(b => b.Kind == "KHO" && b.Name == "Thay đồ").ToList())
            {
                // Same adjacency test as above, but the host must be an exterior PN. This loop
                // does not check for an existing door first.
                PgBox host3 = ff.Boxes.FirstOrDefault(b => b.Kind == "PN" && b.Ext
                    && ((Math.Abs(b.X1 - rm.X0) < 1 || Math.Abs(b.X0 - rm.X1) < 1) && b.Y0 < rm.Y1 - 1 && rm.Y0 < b.Y1 - 1));
                if (host3 != null)
                {
                    bool hx = Math.Abs(host3.X1 - rm.X0) < 1;
                    var qq = new PgFreeOpen { Kind = "CUA", AlongX = false, X = hx ? rm.X0 : rm.X1, Y = (Math.Max(rm.Y0, host3.Y0) + Math.Min(rm.Y1, host3.Y1)) / 2.0, Width = 800, Into = hx ? 1 : -1, Hinge = 1 };
                    FreeOpenFit(built.Floors[F], qq); ff.Opens.Add(qq);
                }
            }
            if (F == 0 && under != null)
            {
                // Wc and Kho are [x0, y0, x1, y1]; Kho may be null and is skipped.
                foreach (var r in new[] { under.Wc, under.Kho }.Where(x => x != null))
                    ff.Opens.RemoveAll(q => q.X >= r[0] - 150 && q.X <= r[2] + 150 && q.Y >= r[1] - 150 && q.Y <= r[3] + 150
                        && (q.AlongX ? Math.Min(Math.Abs(q.Y - r[1]), Math.Abs(q.Y - r[3])) < 150 : Math.Min(Math.Abs(q.X - r[0]), Math.Abs(q.X - r[2])) < 150));
                // The WC door goes on the vertical edge facing away from the side wall (x0 when
                // AtX0, else x1), centred in Y at 700 wide. Front picks the hinge side.
                var q = new PgFreeOpen { Kind = "CUAWC", AlongX = false, X = under.AtX0 ? under.Wc[0] : under.Wc[2], Y = (under.Wc[1] + under.Wc[3]) / 2, Width = 700, Into = under.AtX0 ? 1 : -1, Hinge = under.Front ? -1 : 1 };
                FreeOpenFit(built.Floors[0], q); ff.Opens.Add(q);   // clamp to the wall span
                if (under.Kho != null)
                {
                    // The store door goes on a horizontal edge, y0 when Front else y1, centred in
                    // X. AtX0 picks the hinge side.
                    var q2 = new PgFreeOpen { Kind = "CUA", AlongX = true, X = (under.Kho[0] + under.Kho[2]) / 2, Y = under.Front ? under.Kho[1] : under.Kho[3], Width = 700, Into = under.Front ? 1 : -1, Hinge = under.AtX0 ? 1 : -1 };
                    FreeOpenFit(built.Floors[0], q2); ff.Opens.Add(q2);
                }
            }
        }
        // For example, To=220 gives a 220 step and To=150 gives 200.
        f.Grid.CD = f.Grid.CW = Math.Max(g.O.To, 200);          // grid step: wall thickness, at least 200
        FreeGridAuto(f);
        // This second build includes the opening edits and the grid, and it is the plan returned.
        var pl = FreeBuild(f);
        // With a lift, Gt>0, no mirror, no under-stair rooms and Cs=6000, the key is "TYPOLG6000".
        pl.Key = "TYPO" + (g.Lift ? "L" : "") + (c.Gt > 0 ? "G" : "") + (mir ? "M" : "") + (under != null ? "U" : "") + c.Cs;
        // STurn 1 selects the extra phrase in either summary.
        bool quan = (core.STurn == 1);
        if (g.Lift)
            pl.Summary = "Mẫu nhà phố có thang máy: hố thang máy " + ($"{g.LW / 1000.0:0.0}") + " m + thang bộ cuốn quanh" + (quan ? " (bậc quạt)" : "")
                + ", lõi sát tường " + (mir ? "trái" : "phải") + ", sảnh " + $"{g.Lw / 1000.0:0.0}" + " m dọc tường " + (mir ? "phải" : "trái")
                + ", WC sau lõi" + (c.Gt > 0 ? ", giếng trời sau lõi" : "");
        else
            pl.Summary = "Mẫu nhà phố: thang U quay ngang" + (quan ? " (bậc quạt)" : " (chiếu nghỉ)")
                + " sát tường " + (mir ? "trái" : "phải") + ", lối đi " + $"{g.Lw / 1000.0:0.0}" + " m dọc tường " + (mir ? "phải" : "trái")
                + (under != null ? ", tầng 1 WC gầm thang (bếp rộng thêm), tầng lầu WC sát tường cạnh thang" : ", WC sát tường cạnh thang")
                + (c.Gt > 0 ? ", giếng trời sau thang" : "");
        // The plan keeps the free-design state that produced it.
        pl.Src = f;
        return pl;
    }

    /// <summary>
    /// True when a box of the given kind has an edge parallel to the opening within 300 mm of it,
    /// and the opening lies strictly inside that edge's span. For example, an AlongX opening at
    /// Y=5100 and X=2000 matches a box at X 0..4000, Y 2000..5000.
    /// </summary>
    static bool TyAt(PgFreeFloor fl, PgFreeOpen q, string kind) => fl.Boxes.Any(b => b.Kind == kind && b.X0 - 300 <= q.X && q.X <= b.X1 + 300 && b.Y0 - 300 <= q.Y && q.Y <= b.Y1 + 300
                    && (q.AlongX ? q.X > b.X0 && q.X < b.X1 && (Math.Abs(q.Y - b.Y0) < 300 || Math.Abs(q.Y - b.Y1) < 300) : q.Y > b.Y0 && q.Y < b.Y1 && (Math.Abs(q.X - b.X0) < 300 || Math.Abs(q.X - b.X1) < 300)));

    // Room kinds that serve as circulation space.
    static readonly System.Collections.Generic.HashSet<string> WalkKinds = new() { "HALL", "COR", "KHACH", "SHC", "AN", "ANBEP", "SAN", "STHUONG", "XE", "GARA", "BAL", "PHOI", "SANSAU", "BEP" };

    // Editor room modules: {key, name, slot}.
    public static readonly string[][] EdModules =
    {
        new[]{"PN","Phòng ngủ","P"}, new[]{"PNE","PN + WC riêng","P"}, new[]{"PNW","PN + WC cạnh","P"}, new[]{"PP","2 PN cạnh nhau","P"}, new[]{"WC","WC chung","P"},
        new[]{"KHACH","Phòng khách","P"}, new[]{"KHACHXE","Khách + để xe","P"}, new[]{"XE","Để xe","P"}, new[]{"GARA","Gara ô tô","P"}, new[]{"ANBEP","Bếp + ăn","P"}, new[]{"ANBEPW","Bếp + ăn + WC","P"},
        new[]{"ANSEP","Ăn + bếp riêng","P"}, new[]{"KB","Khách + bếp","P"}, new[]{"SHC","Sinh hoạt chung","P"}, new[]{"SHCW","SHC + WC","P"},
        new[]{"THO","Phòng thờ","P"}, new[]{"GK","Giặt + kho","P"}, new[]{"GIAT","Giặt","P"}, new[]{"KHO","Kho","P"}, new[]{"BAL","Ban công","O"}, new[]{"STHUONG","Sân thượng","O"},
        new[]{"SANH","Sảnh trước thang","I"}, new[]{"LOGIA","Lô gia","R"}, new[]{"PHOI","Sân phơi","R"}, new[]{"SANSAU","Sân sau","R"},
    };

    // Free-design room modules: {key, name, width_mm, depth_mm}; stairs carry no size.
    public static readonly string[][] FreeModules =
    {
        new[]{"PN","Phòng ngủ","3600","4000"}, new[]{"WC","WC","1500","2200"}, new[]{"KHACH","Phòng khách","4000","5000"},
        new[]{"ANBEP","Bếp + ăn","4000","4500"}, new[]{"BEP","Bếp","2400","3000"}, new[]{"AN","Phòng ăn","3000","3200"},
        new[]{"SHC","Sinh hoạt chung","3600","3500"}, new[]{"THO","Phòng thờ","3600","3000"}, new[]{"KHO","Kho","1500","1500"}, new[]{"GIAT","Giặt","1500","1800"},
        new[]{"HALL","Sảnh / hành lang","1200","3000"}, new[]{"XE","Để xe","3000","3500"}, new[]{"GARA","Gara ô tô","3300","5800"}, new[]{"BAL","Ban công","3600","1200"}, new[]{"STHUONG","Sân thượng","4000","3000"},
        new[]{"PHOI","Sân phơi","3000","2000"}, new[]{"SAN","Sân trước","4000","2000"}, new[]{"SANSAU","Sân sau","4000","2000"}, new[]{"GT","Giếng trời","1500","2000"}, new[]{"TM","Thang máy","1720","1720"}, new[]{"HIEN","Hiên / sảnh cột","4000","1500"},
        new[]{"T0","Thang 1 vế thẳng","0","0"}, new[]{"T1","Thang 2 vế thẳng","0","0"}, new[]{"T2","Thang chữ L","0","0"},
        new[]{"T3","Thang chữ U","0","0"}, new[]{"T4","Thang 3 vế","0","0"}, new[]{"T5","Thang quanh thang máy","0","0"}, new[]{"T6","Thang tròn","0","0"},
    };

    // Free-design door/window modules: {key, name, kind, width_mm, leaf_count[, model key]}.
    public static readonly string[][] FreeOpenModules =
    {
        new[]{"OD1","Cửa đi 1 cánh","CUA","900","1"}, new[]{"OD2","Cửa đi 2 cánh","CUA2","1400","2"}, new[]{"OD3","Cửa đi 3 cánh","CUA2","2100","3"}, new[]{"OD4","Cửa đi 4 cánh","CUA2","2400","4"},
        new[]{"ODW","Cửa WC","CUAWC","700","1"}, new[]{"ODC","Cửa chính nhôm kính","CUACHINH","2400","0"}, new[]{"ODB","Cửa ban công","CUABC","1600","0"}, new[]{"ODR","Cửa cuốn","CUON","3000","0"},
        new[]{"ODM","Cửa đi 2 cánh lệch","CUA2","1200","2","GOL"}, new[]{"ODL","Cửa lùa nhôm kính","CUA2","1600","2","NKL"}, new[]{"ODG","Cửa lùa gỗ treo ray","CUA","900","1","GOLUA"}, new[]{"ODK","Cửa kính cường lực","CUA","900","1","KCL"}, new[]{"ODX","Cửa xếp nhôm kính","CUA2","3200","4","XEP"}, new[]{"ODV","Cửa vòm nhôm kính","CUA2","1400","2","VOM"},
        new[]{"OW1","Cửa sổ 1 cánh","SO","700","1"}, new[]{"OW2","Cửa sổ 2 cánh","SO","1200","2"}, new[]{"OW3","Cửa sổ 3 cánh","SO","1800","3"}, new[]{"OW4","Cửa sổ 4 cánh","SO","2400","4"},
        new[]{"OWW","Cửa sổ WC","SOWC","600","1"}, new[]{"OWL","Cửa sổ lùa","SO","1400","2","SL"}, new[]{"OWH","Cửa sổ mở hất","SO","1000","1","HAT"}, new[]{"OWS","Cửa sổ lá sách","SOWC","600","1","LS"}, new[]{"OWV","Cửa sổ vòm","SO","1200","1","SVOM"},
    };
    /// <summary>
    /// Single plan-view name shared by every opening model that has one plan view.
    /// </summary>
    static readonly string[] MBs = { "Mặt bằng" };
    // ===== Opening library: door + window models per leaf count, drawn in plan =====
    public static readonly List<PgOpenModel> OpenModels = new()
    {
        OM("GO", "Gỗ pano 1 / 2 / 4 cánh", false, "Cửa đi gỗ {n} cánh", new[]{1,2,4}, MBs, new double[]{900, 1400, 2400}, new double[]{700, 1200, 1800}, new double[]{1200, 2000, 3600}, 2200, 0, "swing"),
        OM("GOL", "Gỗ 2 cánh lệch (mẹ bồng con)", false, "Cửa đi gỗ 2 cánh lệch", new[]{2}, MBs, new double[]{1200}, new double[]{1000}, new double[]{1600}, 2200, 0, "swing2l"),
        OM("NK", "Nhôm kính mở quay 1–4 cánh", false, "Cửa đi nhôm kính {n} cánh", new[]{1,2,3,4}, MBs, new double[]{900, 1400, 2100, 2800}, new double[]{600, 1000, 1500, 2000}, new double[]{3000, 3600, 4500, 5400}, 2400, 0, "swing"),
        OM("NKL", "Nhôm kính lùa 2–4 cánh", false, "Cửa đi lùa nhôm kính {n} cánh", new[]{2,3,4}, MBs, new double[]{1600, 2400, 3200}, new double[]{1000, 1500, 2000}, new double[]{3600, 4800, 6000}, 2400, 0, "slide"),
        OM("GOLUA", "Gỗ lùa treo ray", false, "Cửa lùa gỗ treo ray", new[]{1}, MBs, new double[]{900}, new double[]{700}, new double[]{1200}, 2100, 0, "slide"),
        OM("KCL", "Kính cường lực 1 / 2 cánh", false, "Cửa kính cường lực {n} cánh", new[]{1,2}, MBs, new double[]{900, 1600}, new double[]{700, 1200}, new double[]{1200, 2400}, 2200, 0, "glass"),
        OM("XEP", "Xếp nhôm kính 3–6 cánh", false, "Cửa xếp nhôm kính", new[]{3,4,5,6}, new[]{"Mặt bằng 3 cánh","Mặt bằng 4 cánh","Mặt bằng 5 cánh","Mặt bằng 6 cánh"}, new double[]{2400, 3200, 4000, 4800}, new double[]{1800}, new double[]{6000}, 2400, 0, "fold"),
        OM("VOM", "Vòm nhôm kính 1 / 2 cánh", false, "Cửa đi vòm nhôm kính", new[]{1,2}, new[]{"Mặt bằng 1 cánh","Mặt bằng 2 cánh"}, new double[]{900, 1400}, new double[]{700}, new double[]{2400}, 2600, 0, "swing"),
        OM("THEP", "Thép vân gỗ 1 / 2 cánh lệch", false, "Cửa thép vân gỗ", new[]{1,2}, new[]{"Mặt bằng 1 cánh","Mặt bằng 2 cánh lệch"}, new double[]{1000, 1300}, new double[]{800}, new double[]{1500}, 2200, 0, "swing"),
        OM("CC", "Chống cháy 1 / 2 cánh", false, "Cửa chống cháy", new[]{1,2}, new[]{"Mặt bằng 1 cánh","Mặt bằng 2 cánh"}, new double[]{1000, 1400}, new double[]{900}, new double[]{2000}, 2200, 0, "swing"),
        OM("TCDD", "Tân cổ điển 2 cánh (khuôn phào, vòm)", false, "Cửa đi tân cổ điển", new[]{2}, MBs, new double[]{1600}, new double[]{1200}, new double[]{2400}, 3000, 0, "swing"),
        OM("GK", "Giấu khuôn", false, "Cửa giấu khuôn", new[]{1}, MBs, new double[]{900}, new double[]{700}, new double[]{1200}, 2400, 0, "swing"),
        OM("TQ", "Trượt quay", false, "Cửa trượt quay", new int[] { }, MBs, new double[]{3200}, new double[]{2400}, new double[]{4800}, 2400, 0, "fold"),
        OM("KS", "Kéo sắt", false, "Cửa kéo sắt", new int[] { }, MBs, new double[]{3000}, new double[]{1500}, new double[]{4500}, 2700, 0, "grille"),
        OM("CUON", "Cửa cuốn", false, "Cửa cuốn", new int[] { }, MBs, new double[]{3000}, new double[]{1500}, new double[]{6000}, 3000, 0, "roll"),
        OM("SNK", "Nhôm kính mở quay 1–4 cánh", true, "Cửa sổ nhôm kính {n} cánh", new[]{1,2,3,4}, MBs, new double[]{700, 1200, 1800, 2400}, new double[]{400, 800, 1200, 1600}, new double[]{1200, 2000, 3000, 4000}, 1400, 900, "swing"),
        OM("SL", "Nhôm kính lùa 2–4 cánh", true, "Cửa sổ lùa nhôm kính {n} cánh", new[]{2,3,4}, MBs, new double[]{1400, 2100, 2800}, new double[]{800, 1200, 1600}, new double[]{3000, 4000, 5000}, 1400, 900, "slide"),
        OM("HAT", "Mở hất", true, "Cửa sổ mở hất", new[]{1}, MBs, new double[]{1000}, new double[]{400}, new double[]{2400}, 1000, 1200, "awning"),
        OM("LS", "Lá sách", true, "Cửa sổ lá sách", new[]{1}, MBs, new double[]{600}, new double[]{300}, new double[]{1500}, 600, 1500, "louver"),
        OM("SVOM", "Vòm", true, "Cửa sổ vòm", new[]{1}, MBs, new double[]{1200}, new double[]{600}, new double[]{2000}, 1600, 900, "arch"),
        OM("TCD", "Tân cổ điển 2 cánh (khuôn phào, đá khóa)", true, "Cửa sổ tân cổ điển", new[]{2}, MBs, new double[]{1200}, new double[]{600}, new double[]{2000}, 1400, 900, "swing"),
    };

    /// <summary>
    /// Section modules as {key, name} pairs.
    /// </summary>
    public static readonly string[][] FreeCutModules = { new[]{"MCD","Mặt cắt dọc"}, new[]{"MCN","Mặt cắt ngang"} };
    /// <summary>
    /// Static, so entries persist for the process lifetime and are shared by every caller.
    /// </summary>
    static readonly Dictionary<string, StairOut> stairCache = new();
    /// <summary>
    /// Default HashSet string comparison is ordinal, so kind lookups are case-sensitive.
    /// </summary>
    static readonly HashSet<string> GridNoWall = new() { "BAL","HIEN","SAN","SANSAU","STHUONG","PHOI","GT","THONG" };
    static readonly HashSet<string> GridBusy = new() { "HALL","COR","SHC","KHACH","THANG","TM" };
    public static readonly string[] FreeStairViews = { "Tự động (tầng 1 LÊN, giữa LÊN + XUỐNG, trên cùng XUỐNG)", "LÊN (cắt thang)", "LÊN + XUỐNG", "XUỐNG", "Đủ bậc (LÊN)" };
    public static readonly HashSet<string> FreeMergeKinds = new() { "HALL", "COR", "KHACH", "ANBEP", "AN", "BEP", "SHC", "XE", "GARA", "SAN", "SANSAU", "BAL", "STHUONG", "PHOI", "GT" };

    /// <summary>
    /// One cell of a band: kind, width and minimum. Band.C leaves W at -1 when no width is given; U
    /// and E are set only through CU and CE.
    /// </summary>
    internal class Cs { public string K; public double W, Min; public bool U, E; public Cs(string k, double w, double min) { K = k; W = w; Min = min; } }
    internal class Band
    {
        /// <summary>
        /// Min, Tgt and Max are the band's size bounds; Wt defaults to 1.
        /// </summary>
        public string Id; public double Min, Tgt, Max; public bool Out;
        public List<Cs> Cells = new(); public double Wt = 1;
        public Band(string id, double min, double tgt, double max) { Id = id; Min = min; Tgt = tgt; Max = max; }
        /// <summary>
        /// Each adder appends one cell and returns the band, so a band's cells are listed by
        /// chaining calls in order.
        /// </summary>
        public Band C(string k, double w = -1, double min = 0) { Cells.Add(new Cs(k, w, min)); return this; }
        public Band CU(string k, double w, double min) { var c = new Cs(k, w, min); c.U = true; Cells.Add(c); return this; }
        public Band CE(string k, double w, double min) { var c = new Cs(k, w, min); c.E = true; Cells.Add(c); return this; }
    }

    /// <summary>
    /// Per-level settings, including separate front, core and rear band lists.
    /// </summary>
    class FloorSpec
    {
        public int Level; public string Title; public double Height;
        public bool Bottom, Top;
        public double Bias;
        public List<Band> Front = new(), Core = new(), Rear = new();
        public PgLevel Prog;
        public string Tpl;
        public int Drop;
        public double DropCost;
        public List<string> Dropped;
        public bool ThoOther;
        public List<PgMod> EdF, EdR;
    }

    class Variant
    {
        public bool Mirror;
        public int Entry;
        public string WcAt;
        public bool Well;
        public string LiftAt;
        public string Key;
        public double Sw, Ls;
        public string Tpl;
        public bool LiftX;
        public bool FillLand;
        /// <summary>
        /// Every field is a value type or a string, so this shallow copy shares nothing mutable
        /// with the original.
        /// </summary>
        public object MemberwiseCloneV() => MemberwiseClone();
        /// <summary>
        /// Defaults to "U" unless set.
        /// </summary>
        public string Sk = "U";
    }

    class ProgCut
    {
        public PgLevel L;
        public double Cost;
        public List<string> What = new();
    }

    class ZSplit
    {
        public List<string> Front, Rear;
    }

    class ColB
    {
        public string Role;
        public double W;
        public List<Band> Bands = new();
    }

    class PlanSrc { public Variant V; public double Yc; public PgOpt O; }

    class VGrid { public double xL, xR, xa, yF, yM, y1, y2, yR, P, F, Ls, Sw, DfNet; public bool StairLeft, Stair, Lift; public string Key; }
    /// <summary>
    /// Hall defaults to "HALL"; B and R start empty.
    /// </summary>
    class VArr { public string A, Mid; public List<string> B = new(), R = new(); public string Hall = "HALL"; }

    // One room of a typology floor: kind, rectangle, optional name, exterior flag.
    class TyB
    {
        public string K;
        public string N;
        public double X0,Y0,X1,Y1;
        public bool E;
        /// <summary>
        /// The name comes after the coordinates in the constructor, unlike the field order.
        /// </summary>
        public TyB( string k, double x0, double y0, double x1, double y1, string n, bool e ) { K = k; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; N = n; this.E = e; }
    }

    /// <summary>Số liệu chung của một lô khi tạo phương án theo mẫu (Typo): lô, tường, lõi thang,
    /// WC cạnh thang; Why khác null là lý do không dựng được.</summary>
    class TyG
    {
        public PgOpt O;
        public string Why;
        public double W, D, To, Ti, Hw, N;        // lô, tường ngoài/trong, nửa tường trong, lọt lòng
        public double YF, YR;                     // mép xây dựng trước / sau
        public double H;                          // tầng cao nhất (dựng thang)
        public double[] Hs;                       // chiều cao từng tầng
        public bool Lift, Und;
        public double Lw, LW, Cx, Sx, Wx, Bd, Bd1; // sảnh, hố thang máy, mép lõi, dải bên, mép WC, sâu WC
        public double Sd, SW, SB, SLand;          // sâu lõi, vế, bậc, chiếu nghỉ
        public int Turn, K180;
    }

    /// <summary>Khoảng dưới thang: WC và kho [x0, y0, x1, y1], phía đặt, chuỗi mô tả cho lõi.</summary>
    class TyU
    {
        public bool Front, AtX0;
        /// <summary>
        /// TyBuild reads Wc unconditionally once the layout exists, while Kho may be null and then
        /// gets no door.
        /// </summary>
        public double[] Wc, Kho;
        public string Spec;
    }

    /// <summary>Ứng viên vị trí lõi: cs = mép trước lõi, Gt = bề rộng giếng trời, các tầng đã xếp.</summary>
    class TyCand
    {
        /// <summary>
        /// Cs is the Y where the core starts and ends the plan key; a Gt above zero adds "G" to the
        /// key and a lightwell phrase to the summary.
        /// </summary>
        public double Cs, Gt, Cost;
        public bool Und;
        /// <summary>
        /// Indexed by level; TyBuild reads one list per level of the options and returns null on a
        /// missing one.
        /// </summary>
        public List<List<TyB>> Floors;
    }

    /// <summary>
    /// Uturn equals the SKind value TyBuild sets for a core without a lift.
    /// </summary>
    static class StairKind { public const int IRun = 0, IRunTurn = 1, Uturn = 3; }   // PgStair.Kind: thẳng · thẳng có chiếu nghỉ · chữ U
}
