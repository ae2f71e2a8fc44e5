using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Bố trí điện: thiết bị theo phòng, chia lộ theo tầng, tủ điện tầng / tổng, đi dây; đọc lại tủ và lộ từ bản vẽ.
/// Thiết bị mang DEV (hệ, tầng, mã, lộ, tủ, công suất, cao lắp, phòng, tự đặt 1/0, ghi chú); dây mang DAY (hệ, tầng, lộ);
/// tủ mang TU ("D", tầng, mã tủ, tổng 1/0).</summary>
public static partial class DnCmds
{
    static string SysOf(DnSym s) => s.Grp == 'L' || s.Grp == 'K' ? "L" : s.Code == "DH" ? "A" : "O";

    /// <summary>Thiết bị tự đặt cho một tầng theo loại phòng: đèn lưới theo khoảng đèn, công tắc cạnh cửa, ổ cắm dọc tường,
    /// điều hòa (kèm ổ riêng) cho phòng ngủ / khách / làm việc, bình nóng lạnh trên tường sau sen / bồn tắm.</summary>
    static List<DnDev> Layout(DnFloor f, DnOpt o)
    {
        var res = new List<DnDev>();
        void Add(string code, DnPt p, int ri, string note = "", bool ded = false)
        {
            var s = DnSym.Of(code);
            res.Add(new DnDev { Code = code, P = p, Pw = code == "OC_R" && note == "ĐH" ? 1200 : s.P, H = s.H, Note = note, Dedicated = ded,
                Room = ri, RoomName = f.Rooms[ri].Name, Auto = true });
        }
        for (int ri = 0; ri < f.Rooms.Count; ri++)
        {
            var r = f.Rooms[ri];
            if (r.Kind == "GT" || r.Kind == "TM") continue;
            var c = r.Center;
            if (r.Wet || r.Kind == "KHO" || r.Kind == "THANG") Add(r.Wet ? "DEN_OPCA" : "DEN_OP", c, ri);
            else
            {
                string lamp = o.Downlight == 90 ? "DEN_AM90" : "DEN_AM";
                int nx = Math.Max(1, (int)Math.Round((r.X1 - r.X0) / o.LightGap)), ny = Math.Max(1, (int)Math.Round((r.Y1 - r.Y0) / o.LightGap)), k = 0;
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < ny && k < o.MaxLight; j++)
                    {
                        var p = new DnPt(r.X0 + (i + 0.5) * (r.X1 - r.X0) / nx, r.Y0 + (j + 0.5) * (r.Y1 - r.Y0) / ny);
                        if (r.Contains(p)) { Add(lamp, p, ri); k++; }
                    }
                if (k == 0) Add(lamp, c, ri);
            }
            var door = f.DoorsOf(ri).FirstOrDefault();
            if (door != null)
            {
                // The switch sits on the room side of the wall, 150 past the jamb.
                var along = (door.A - door.B) * (1 / Math.Max(1e-9, door.W));
                Add("CT1", door.A + along * 150 + door.Nw * (door.SideOf(ri) * (door.T / 2 + 50)), ri);
            }
            // Sockets go to the middles of the longest outline edges, 100 inside the room.
            int ns = r.Outdoor ? 0 : r.Wet ? (r.Kind == "BEP" ? 2 : 1) : o.SocketPerRoom ? Math.Min(o.MaxSocket, 1 + (int)Math.Round(r.Area / 8)) : 1;
            var edges = Enumerable.Range(0, r.Poly.Count).Select(i => (A: r.Poly[i], B: r.Poly[(i + 1) % r.Poly.Count]))
                .OrderByDescending(e => e.A.Dist(e.B)).ToList();
            for (int i = 0; i < ns && edges.Count > 0; i++)
            {
                var e = edges[i % edges.Count];
                var m = (e.A + e.B) * 0.5;
                var inn = (e.B - e.A).Unit.Perp;
                if (!r.Contains(m + inn * 100)) inn = -inn;
                var t = (e.B - e.A).Unit * (i / edges.Count * 600.0);
                Add(r.Kind == "BEP" ? "OC_CAO" : r.Wet ? "OC_KN" : "OC", m + inn * 100 + t, ri);
            }
            if (o.AutoAC && (r.Kind == "PN" || r.Kind == "KHACH" || r.Kind == "PLV") && edges.Count > 0)
            {
                var e = edges[0]; var inn = (e.B - e.A).Unit.Perp; var m = (e.A + e.B) * 0.5;
                if (!r.Contains(m + inn * 100)) inn = -inn;
                string btu = r.Area < 15 ? "9000" : r.Area < 22 ? "12000" : "18000";
                Add("DH", m + inn * 150, ri, "ĐH " + btu + "BTU", true);
                Add("OC_R", m + inn * 150 + (e.B - e.A).Unit * 400, ri, "ĐH", true);
            }
            var wet = f.ItemsOf(ri, "SEN").Concat(f.ItemsOf(ri, "BON_TAM")).FirstOrDefault();
            if (o.AutoHeater && o.HotWater && r.Kind == "WC" && wet != null)
            {
                Add("BNL", DnElec.HeaterAim(f, ri, wet), ri, "BNL 30L", true);
                if (door != null) Add("CT_BNL", door.B + (door.B - door.A) * (150 / Math.Max(1e-9, door.W)) + door.Nw * (door.SideOf(ri) * (door.T / 2 + 50)), ri);
            }
        }
        return res;
    }

    static Insert PutDev(DnCtx x, DnFloor f, DnDev d, double S, string circuit, string panel)
    {
        var s = DnSym.Of(d.Code);
        string sys = SysOf(s);
        var e = DnCad.Sym(x, d.Code, d.P + Shift(x, sys, f), d.Rot, S, s.Grp == 'L' || s.Grp == 'K' ? "DN-D-THIETBI" : sys == "A" ? "DN-DH-ONG" : "DN-D-THIETBI");
        DnCad.Put(e, "DEV", sys, f.Name, d.Code, circuit ?? "", panel ?? "", F(d.Pw), F(d.H), d.RoomName ?? "", d.Auto ? "1" : "0", d.Note ?? "", d.Dedicated ? "1" : "0");
        return e;
    }

    /// <summary>Bố trí điện các tầng chọn (pick null = mọi tầng): thay thiết bị tự đặt cũ (giữ thiết bị thêm tay), rồi chia lộ và đi dây.
    /// full false: bản vẽ đã có bố trí thì giữ nguyên.</summary>
    public static string DoElec(DnCtx x, Func<DnFloor, bool> pick = null, bool full = true)
    {
        if (!full) return "Giữ nguyên bố trí điện.";
        var floors = DnCad.ReadFloors(x, out var msg);
        if (floors.Count == 0) return msg;
        if (DnCad.Copies(x).Count == 0) DoBackground(x);
        DnCad.Prepare(x, false);
        var sel = floors.Where(f => pick == null || pick(f)).ToList();
        DnCad.EraseWhere(x, d => d.Length > 9 && d[0] == "DEV" && d[9] == "1" && sel.Any(f => f.Name == d[2]));
        double S = Scale(x);
        int n = 0;
        foreach (var f in sel)
            foreach (var d in Layout(f, Opt)) { PutDev(x, f, d, S, "", ""); n++; }
        return "Bố trí điện: " + n + " thiết bị trên " + sel.Count + " tầng. " + DoRewire(x, pick);
    }

    /// <summary>Chia lộ + đi dây lại theo thiết bị đang có: mỗi tầng một tủ (tầng thấp nhất là tủ tổng, cấp cho tủ các tầng khác),
    /// lộ đèn / ổ cắm theo số điểm tối đa, mỗi thiết bị riêng một lộ; dây đi từ tủ qua các thiết bị của lộ theo điểm gần nhất.</summary>
    public static string DoRewire(DnCtx x, Func<DnFloor, bool> pick)
    {
        var floors = DnCad.ReadFloors(x, out var msg);
        if (floors.Count == 0) return msg;
        var o = Opt; double S = Scale(x);
        var sel = floors.Where(f => pick == null || pick(f)).ToList();
        DnCad.EraseWhere(x, d => (d[0] == "DAY" || d[0] == "TU") && d.Length > 2 && sel.Any(f => f.Name == d[2]));
        int nc = 0;
        foreach (var f in sel)
        {
            var devs = DnCad.Tagged(x).Where(t => t.Item2.Length > 10 && t.Item2[0] == "DEV" && t.Item2[2] == f.Name && t.Item1 is Insert).ToList();
            string pcode = f == floors[0] ? "TDT" : "TD-" + f.Code;
            var main = f.Doors.FirstOrDefault(d => d.Main);
            var pp = main != null ? main.A + main.Nw * ((f.RoomAt(main.Mid + main.Nw * (main.T / 2 + 150)) >= 0 ? 1 : -1) * (main.T / 2 + 100))
                : new DnPt((f.X0 + f.X1) / 2, (f.Y0 + f.Y1) / 2);
            var groups = new List<(string Code, string Sys, List<Tuple<Entity, string[]>> Devs)>();
            void Split(string prefix, string sys, List<Tuple<Entity, string[]>> ds, int max)
            {
                for (int i = 0; i < ds.Count; i += max) groups.Add((prefix + (groups.Count(g => g.Code.StartsWith(prefix)) + 1), sys, ds.Skip(i).Take(max).ToList()));
            }
            Split("L", "L", devs.Where(t => t.Item2[1] == "L").ToList(), Math.Max(1, o.MaxLight));
            Split("S", "O", devs.Where(t => t.Item2[1] == "O" && t.Item2.ElementAtOrDefault(11) != "1").ToList(), Math.Max(1, o.MaxSocket));
            foreach (var t in devs.Where(t => t.Item2.ElementAtOrDefault(11) == "1")) Split("R", t.Item2[1], new() { t }, 1);
            foreach (var sys in groups.Select(g => g.Sys).DefaultIfEmpty("O").Distinct())
                DnCad.Put(DnCad.Sym(x, f == floors[0] ? "TDT" : "TD", pp + Shift(x, sys, f), 0, S, "DN-D-THIETBI"), "TU", "D", f.Name, pcode, f == floors[0] ? "1" : "0");
            foreach (var g in groups)
            {
                var pts = new List<DnPt> { pp + Shift(x, g.Sys, f) };
                var rest = g.Devs.ToList();
                while (rest.Count > 0)
                {
                    var q = rest.OrderBy(t => At(t.Item1).Dist(pts[^1])).First();
                    rest.Remove(q); pts.Add(At(q.Item1));
                    var v = q.Item2.ToArray(); v[4] = g.Code; v[5] = pcode;
                    x.Edit(q.Item1, e => DnCad.Put(e, v));
                }
                DnCad.Put(DnCad.Poly(x, pts, null, "DN-D-DAY", false, 0), "DAY", g.Sys, f.Name, g.Code);
                DnCad.Put(DnCad.Text(x, g.Code, (pts[0] + pts[1]) * 0.5, 2 * S, 0, "DN-CHU", 1), "DAY", g.Sys, f.Name, g.Code);
                nc++;
            }
        }
        var pans = Panels(x, floors, out var warn);
        return "Đi dây: " + nc + " lộ, " + pans.Count + " tủ" + (warn.Count > 0 ? "\n" + string.Join("\n", warn) : "");
    }

    static DnPt At(Entity e) => e is Insert i ? new DnPt(i.InsertPoint.X, i.InsertPoint.Y) : new DnPt(0, 0);

    /// <summary>Đặt tay một ký hiệu (DNKH) vào tầng chứa điểm p (hoặc bản sao nền của nó): thiết bị thêm tay, chưa có lộ;
    /// lỗi khi điểm không thuộc tầng nào.</summary>
    public static string PlaceManual(DnCtx x, List<DnFloor> floors, string code, DnPt p, string note, double pw, double h, bool ded)
    {
        var f = floors.FirstOrDefault(q => p.X >= q.X0 && p.X <= q.X1 && p.Y >= q.Y0 && p.Y <= q.Y1);
        DnPt at = p;
        if (f == null)
        {
            var cp = DnCad.Copies(x).FirstOrDefault(q => p.X >= q.X0 + q.Dx && p.X <= q.X1 + q.Dx && p.Y >= q.Y0 + q.Dy && p.Y <= q.Y1 + q.Dy);
            f = cp == null ? null : floors.FirstOrDefault(q => q.Code == cp.Floor);
            if (cp != null) at = new DnPt(p.X - cp.Dx, p.Y - cp.Dy);
        }
        if (f == null) return "Điểm không thuộc mặt bằng tầng nào.";
        int ri = f.RoomAt(at);
        PutDev(x, f, new DnDev { Code = code, P = at, Pw = pw, H = h, Note = note ?? "", Dedicated = ded, Room = ri, RoomName = ri >= 0 ? f.Rooms[ri].Name : "", Auto = false },
            Scale(x), "", "");
        return null;
    }

    /// <summary>Tủ điện theo bản vẽ: lộ và thiết bị đọc từ DEV (lộ, tủ), tủ tổng cấp cho các tủ tầng qua lộ F; tính công suất, dòng,
    /// aptomat, dây theo DnCalc. Thiết bị chưa có lộ ghi vào warn.</summary>
    public static List<DnPanel> Panels(DnCtx x, List<DnFloor> floors, out List<string> warn)
    {
        warn = new List<string>();
        var pans = new List<DnPanel>();
        foreach (var t in DnCad.Tagged(x).Where(t => t.Item2.Length > 4 && t.Item2[0] == "TU"))
            if (!pans.Any(p => p.Code == t.Item2[3]))
                pans.Add(new DnPanel { Code = t.Item2[3], Floor = t.Item2[2], Main = t.Item2[4] == "1", P = At(t.Item1) });
        int loose = 0;
        foreach (var t in DnCad.Tagged(x).Where(t => t.Item2.Length > 10 && t.Item2[0] == "DEV"))
        {
            var a = t.Item2;
            var p = pans.FirstOrDefault(q => q.Code == a[5]);
            if (p == null || a[4] == "") { if (DnSym.Of(a[3])?.Grp != 'P') loose++; continue; }
            var c = p.Circuits.FirstOrDefault(q => q.Code == a[4]);
            if (c == null)
            {
                string kind = a[4].StartsWith("L") ? "L" : a[4].StartsWith("R") ? "R" : "S";
                p.Circuits.Add(c = new DnCircuit { Code = a[4], Kind = kind, Name = kind == "L" ? "Chiếu sáng" : kind == "R" ? a[10] : "Ổ cắm" });
            }
            c.Devs.Add(new DnDev { Code = a[3], P = At(t.Item1), Pw = N(a[6]), H = N(a[7]), RoomName = a[8], Auto = a[9] == "1", Note = a[10],
                Dedicated = a.ElementAtOrDefault(11) == "1", Circuit = a[4], Plan = a[1] });
            // A wet room's sockets get the residual-current protection of kind W.
            if (c.Kind == "S" && a[3] == "OC_KN") c.Kind = "W";
        }
        if (loose > 0) warn.Add(loose + " thiết bị chưa có lộ — chạy DNDD để chia lộ.");
        foreach (var p in pans.Where(p => !p.Main)) DnCalc.Panel(p, Opt.SocketWire);
        var m = pans.FirstOrDefault(p => p.Main);
        if (m != null)
        {
            foreach (var p in pans.Where(p => !p.Main))
                m.Circuits.Add(new DnCircuit { Code = "F-" + p.Code, Kind = "F", Name = "Cấp tủ " + p.Code, Ptt = p.Ptt, P = p.P0, I = p.I, In = p.In, S = p.S, Cable = p.Cable, Breaker = p.Breaker });
            DnCalc.Panel(m, Opt.SocketWire, Opt.Phase);
        }
        return pans.OrderBy(p => p.Main ? 0 : 1).ThenBy(p => floors.FindIndex(f => f.Name == p.Floor)).ToList();
    }

    static double N(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
}
