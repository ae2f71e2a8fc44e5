using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Hạng mục Kiến trúc → Công trình → Hoàn thiện: lan can, vách kính mặt dựng, đường dốc.</summary>
public static class KtElems
{
    public const string RailApp = "KT_RAIL", CurtainApp = "KT_CURTAIN", RampApp = "KT_RAMP", RampPartApp = "KT_RAMPPART";
    public static readonly string[] RailKinds = { "Lan can xây", "Lan can song sắt", "Lan can kính" };
    public const string RailLayer = "KT-LANCAN", CurtainLayer = "KT-VACHKINH", RampLayer = "KT-DOC";
    public const int SteelRgb = 0x373A3E, InoxRgb = 0xC2C5CA, AluRgb = 0x40444A, GlassRgb = 0x96BED6, RampRgb = 0xC8C4BA;
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    public sealed class Rail
    {
        public int Kind; public double H, T;
        public double Kp = 1500, Pw = 50, Hw = 50, Bs = 110, Bw = 16, Gt = 12; // khoảng cột/cỡ cột/cỡ tay vịn/khoảng song/cỡ song/dày kính
        public bool HRound, BRound;                                            // tay vịn tròn / song tròn
        public string Prof = "";                                               // tiết diện tự vẽ (tọa độ tương đối) — "" = mặc định
        public List<double[]>? ProfPts => ParseProf(Prof);
        public bool Bottom = true;                             // có thanh ngang dưới
    }
    public sealed class Curtain
    {
        public double H, Du, Dv, Mw, Md, Z0;
        public int Solid = 0;                                  // số hàng dưới cùng mặc định là ô đặc
        public int Rows => Math.Max(1, (int)Math.Round(H / Dv));
        /// <summary>
        /// Packs a panel address into one number as col·10000 + row, so column 3, row 2 gives
        /// 30002. SetCurtain splits it back with /10000 and %10000, so both stay in step only while
        /// row is below 10000.
        /// </summary>
        public static long Key(int col, int row) => col * 10000L + row;
        public string PanelAt(int col, int row) => Panels.TryGetValue(Key(col, row), out var k) ? k : (row < Solid ? "D" : "K");
        public double DoorH = 2200;
        public List<int> Doors = new();                        // chỉ số các ô là cửa
        public readonly Dictionary<long, string> Panels = new(); // ô tùy chỉnh: K kính, D đặc, L lam, S cửa sổ, F family
        public bool NoEmbed;
    }
    public sealed class Ramp { public double Z0, Z1, T; public int Edge; }
    public sealed class Opening { public double W, H, Sill; }  // lỗ mở tường (W×H, bậu Sill)
    public const string OpeningApp = "KT_LOMO", NoCutApp = "KT_NOCUT", OpeningLayer = "KT-LOMO";
    public const double PlanCut = 1200;                     // mặt cắt mặt bằng mm — lỗ chạm/vượt mốc mới bị cắt

    /// <summary>Profile do người dùng vẽ: "x,y;x,y;…" (tọa độ tương đối). Null/sai → profile mặc định.</summary>
    public static List<double[]>? ParseProf(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var pts = new List<double[]>();
        foreach (string part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var xy = part.Split(',');
            // A single malformed pair discards the whole profile, so the rail falls back to the
            // default section instead of a partial outline.
            if (xy.Length != 2 || !double.TryParse(xy[0], System.Globalization.NumberStyles.Float, CI, out var x) || !double.TryParse(xy[1], System.Globalization.NumberStyles.Float, CI, out var y)) return null;
            pts.Add(new[] { x, y });
        }
        // Fewer than three points cannot enclose a section, so they also fall back to the default.
        return pts.Count >= 3 ? pts : null;
    }
    /// <summary>Tọa độ tuyệt đối → chuỗi tương đối (đỉnh profile ở y=0).</summary>
    public static string ProfString(IList<double[]> pts)
    {
        // Y is shifted so the profile's highest point sits at 0. RailPieces then puts that top at
        // rail height H.
        double top = pts.Max(q => q[1]);
        return string.Join(";", pts.Select(q => Math.Round(q[0], 1).ToString("0.#", CI) + "," + Math.Round(q[1] - top, 1).ToString("0.#", CI)));
    }
    /// <summary>Bề ngang/cao của tiết diện user, mm.</summary>
    public static double[] ProfSize(List<double[]> p) => new[] { p.Max(q => q[0]) - p.Min(q => q[0]), p.Max(q => q[1]) - p.Min(q => q[1]) };

    /// <summary>Tên hiển thị loại ô mặt dựng.</summary>
    public static string PanelName(string kind)
    {
        if (string.IsNullOrEmpty(kind)) return "kính";
        switch (kind[0])
        {
            case 'K': return "kính";
            case 'D': return "đặc";
            case 'L': return "lam";
            case 'S': return "cửa sổ";
            // Family kinds carry the name after two leading characters, and '|' before the pin is
            // shown as a space.
            case 'F': return "family " + (kind.Length > 2 ? kind.Substring(2) : "").Replace('|', ' ');
            default: return kind;
        }
    }

    // ---- lan can ----
    public static KtElems.Rail? RailOf(ACadSharp.Entities.Entity e)
    {
        var v = Kx.Values(e, RailApp);
        if (v.Count < 2) return null;
        // XData numbers can come back as double, short or int. Any other type, or a missing index,
        // takes the default.
        double D(int i, double def) => v.Count > i ? (v[i] is double d ? d : v[i] is short s ? s : v[i] is int n ? n : def) : def;
        // Each value is clamped to a working minimum, so bad stored data still gives usable
        // geometry, e.g. post spacing at least 300.
        return new Rail { Kind = (int)D(0, 0), H = Math.Max(100, D(1, 1100)), T = Math.Max(20, D(2, 110)),
            Kp = Math.Max(300, D(3, 1500)), Pw = Math.Max(10, D(4, 50)), Hw = Math.Max(10, D(5, 50)), HRound = D(6, 0) != 0,
            Bs = Math.Max(40, D(7, 110)), Bw = Math.Max(6, D(8, 16)), BRound = D(9, 0) != 0, Gt = Math.Max(4, D(10, 12)), Bottom = D(11, 1) != 0,
            Prof = string.Concat(v.Skip(12).OfType<string>()) };
    }
    public static void SetRail(ACadSharp.Entities.Entity e, KtElems.Rail r)
    {
        var data = new List<object> { (short)r.Kind, r.H, r.T, r.Kp, r.Pw, r.Hw, r.HRound ? 1d : 0d, r.Bs, r.Bw, r.BRound ? 1d : 0d, r.Gt, r.Bottom ? 1d : 0d };
        // The profile string is cut into 240-character pieces to stay under the 255-character
        // limit of XData strings. RailOf joins every string from index 12 back together.
        string p = r.Prof ?? ""; for (int i = 0; i < p.Length; i += 240) data.Add(p.Substring(i, Math.Min(240, p.Length - i)));
        Kx.Set(e, RailApp, data.ToArray());
    }

    // ---- vách kính mặt dựng ----
    public static KtElems.Curtain? CurtainOf(ACadSharp.Entities.Entity e)
    {
        var v = Kx.Values(e, CurtainApp);
        // Curtains made by MakeCurtain store only six values. Three are enough here, and later
        // fields take their defaults.
        if (v.Count < 3) return null;
        double D(int i, double d) => v.Count > i ? (v[i] is double x ? x : v[i] is short s ? s : v[i] is int n ? n : d) : d;
        var c = new Curtain { H = Math.Max(300, D(0, 3000)), Du = Math.Max(200, D(1, 1200)), Dv = Math.Max(200, D(2, 1500)),
            Mw = Math.Max(20, D(3, 60)), Md = Math.Max(30, D(4, 120)), Z0 = D(5, 0), DoorH = Math.Max(1800, D(6, 2200)), Solid = Math.Max(0, (int)D(7, 0)) };
        // Door indices accept commas or spaces. Negative numbers, text that isn't a number and
        // repeats are dropped.
        if (v.Count > 8 && v[8] is string ds) foreach (string s in ds.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(s, System.Globalization.NumberStyles.Integer, CI, out int idx) && idx >= 0 && !c.Doors.Contains(idx)) c.Doors.Add(idx);
        // Only bit 0 of item 9 is read as the no-embed flag.
        c.NoEmbed = ((int)D(9, 0) & 1) != 0;
        var sb = new System.Text.StringBuilder();                       // dải ô tùy chỉnh (tách 240 ký tự/chuỗi, tránh giới hạn XData 255)
        for (int i = 10; i < v.Count; i++) if (v[i] is string s) sb.Append(s);
        foreach (string rec in sb.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))  // col,row=K
        {
            // Records with no '=' or an empty address are skipped. Everything after the first '='
            // is kept as the panel kind.
            int eq = rec.IndexOf('='); if (eq <= 0) continue;
            var ck = rec.Substring(0, eq).Split(',');
            if (ck.Length == 2 && int.TryParse(ck[0], System.Globalization.NumberStyles.Integer, CI, out int col) && int.TryParse(ck[1], System.Globalization.NumberStyles.Integer, CI, out int row) && col >= 0 && row >= 0)
                c.Panels[Curtain.Key(col, row)] = rec.Substring(eq + 1);
        }
        return c;
    }
    public static void SetCurtain(ACadSharp.Entities.Entity e, KtElems.Curtain c)
    {
        var data = new List<object> { c.H, c.Du, c.Dv, c.Mw, c.Md, c.Z0, c.DoorH, (double)c.Solid,
            string.Join(",", c.Doors.OrderBy(k => k).Select(k => k.ToString(CI))), (double)(c.NoEmbed ? 1 : 0) };
        // Panel values have ';' replaced by ',' because ';' separates records. Records are sorted
        // by key, so the same panels always give the same string.
        string s = string.Join(";", c.Panels.OrderBy(kv => kv.Key).Select(kv => (kv.Key / 10000) + "," + (kv.Key % 10000) + "=" + kv.Value.Replace(";", ",")));
        for (int i = 0; i < s.Length; i += 240) data.Add(s.Substring(i, Math.Min(240, s.Length - i)));
        Kx.Set(e, CurtainApp, data.ToArray());
    }

    // ---- đường dốc ----
    public static KtElems.Ramp? RampOf(ACadSharp.Entities.Entity e)
    {
        var v = Kx.Values(e, RampApp);
        if (v.Count < 3) return null;
        double D(int i, double d) => v.Count > i ? (v[i] is double x ? x : v[i] is short s ? s : v[i] is int n ? n : d) : d;
        return new Ramp { Z0 = D(0, 0), Z1 = D(1, 450), Edge = (int)D(2, 0), T = Math.Max(50, D(3, 150)) };
    }

    /// <summary>Lấy polyline thành đường tâm 2D (cung → điểm); rỗng nếu không đủ điểm.</summary>
    public static List<double[]> PathOf(ACadSharp.Entities.LwPolyline pl, out bool closed)
    {
        closed = pl.IsClosed; var o = new List<double[]>(); int id = pl.Vertices.Count; if (id < 2) return o;
        for (int i = 0; i < id; i++)
        {
            var p0 = pl.Vertices[i].Location; o.Add(new[] { p0.X, p0.Y });
            double bv = pl.Vertices[i].Bulge;
            // The last vertex of an open polyline has no following segment, so its bulge is
            // ignored.
            if (bv == 0 || (i == id - 1 && !closed)) continue;
            var p1 = pl.Vertices[(i + 1) % id].Location;
            // A polyline bulge is tan(θ/4), so θ here is the arc's signed included angle. A bulge
            // of 1 gives θ = π, a semicircle; a negative bulge turns clockwise.
            double th = 4 * Math.Atan(bv);
            double len = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y)); if (len < 1e-9) continue;
            // r is the radius from chord length and half-angle. dd is the signed distance from the
            // chord midpoint to the centre, and its sign follows the turning direction.
            double r = len / (2 * Math.Sin(Math.Abs(th) / 2)), dd = r * Math.Cos(th / 2) * Math.Sign(th);
            double mx = (p0.X + p1.X) / 2 - (p1.Y - p0.Y) / len * dd, my = (p0.Y + p1.Y) / 2 + (p1.X - p0.X) / len * dd;
            // The arc is split into steps of at most 10° (π/18), with at least 2. A semicircle
            // gets 18 steps. The end vertex is not added here because the next loop pass adds it.
            double a0 = Math.Atan2(p0.Y - my, p0.X - mx); int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(th) / (Math.PI / 18)));
            for (int k = 1; k < n; k++) { double a = a0 + th * k / n; o.Add(new[] { mx + r * Math.Cos(a), my + r * Math.Sin(a) }); }
        }
        // A polyline with a downward normal is mirrored in its own plane, so x is negated to read
        // it in world plan. Pts does the same, so paths and point lists agree.
        if (pl.Normal.Z < 0) foreach (var q in o) q[0] = -q[0];
        return o;
    }
    static LwPolyline PolyOf(IList<CSMath.XY> pts, bool closed, Layer ly, double width)
    {
        var pl = new LwPolyline { IsClosed = closed, Layer = ly, ConstantWidth = width };
        foreach (var p in pts) pl.Vertices.Add(new LwPolyline.Vertex(p) { StartWidth = width, EndWidth = width });
        return pl;
    }
    public static LwPolyline MakeRail(CadEditor ed, IList<CSMath.XY> pts, bool closed, int kind, double h, double t, KtElems.Rail? type = null)
    {
        // Kind is clamped to 0..2 so it can index RailKinds.
        kind = Math.Max(0, Math.Min(2, kind));
        var r = type ?? new KtElems.Rail(); r.Kind = kind; r.H = h; r.T = t;
        // The plan line width is the wall thickness for a masonry rail and the handrail size for
        // the others.
        var pl = PolyOf(pts, closed, KtWalls.EnsureLayer(ed.Doc, RailLayer), kind == 0 ? t : r.Hw);
        SetRail(pl, r);
        ed.AddEntities(new List<ACadSharp.Entities.Entity> { pl }, RailKinds[kind]);
        return pl;
    }
    public static LwPolyline MakeCurtain(CadEditor ed, IList<CSMath.XY> pts, double h, double du, double dv, double mw = 60, double md = 120, double z0 = 0)
    {
        var ly = KtWalls.EnsureLayer(ed.Doc, CurtainLayer);
        // Colour 4 is set only when the layer is still white/7 or ByLayer, so a colour the user
        // chose is kept.
        if (ly.Color.Index == 7 || ly.Color.IsByLayer) ly.Color = new ACadSharp.Color(4); // cyan — phân biệt nền "1.CONG TRINH"
        var pl = PolyOf(pts, false, ly, md);
        Kx.Set(pl, CurtainApp, h, du, dv, mw, md, z0);
        ed.AddEntities(new List<ACadSharp.Entities.Entity> { pl }, "Vách kính mặt dựng");
        return pl;
    }
    public static LwPolyline MakeRamp(CadEditor ed, IList<CSMath.XY> pts, int edge, double z0, double z1, double t)
    {
        var doc = ed.Doc;
        var ly = KtWalls.EnsureLayer(doc, RampLayer);
        var pl = PolyOf(pts, true, ly, 0);
        Kx.Set(pl, RampApp, z0, z1, (short)edge, t);
        // ký hiệu 2D: mũi tên + % dốc
        var sym = RampSymbol(doc, pts, edge, z0, z1);
        // The ramp and its symbol share one undo step.
        ed.Begin("Đường dốc");
        try
        {
            ed.AddEntities(new List<ACadSharp.Entities.Entity> { pl }, "Đường dốc");
            // The symbol pieces are tagged with the ramp's handle after the ramp has been added,
            // linking them to their ramp.
            foreach (var s in sym) Kx.Set(s, RampPartApp, pl.Handle);   // ghép cặp với polyline dốc
            if (sym.Count > 0) ed.AddEntities(sym, "Ký hiệu dốc");
        }
        finally { ed.End(); }
        return pl;
    }

    /// <summary>Trục dốc: gốc O tại đỉnh đầu mép edge, hướng U vuông góc mép vào trong đa giác, len = khoảng xa nhất theo U — false nếu mép hoặc chiều dài quá ngắn.</summary>
    public static bool RampAxis(IList<CSMath.XY> pts, int edge, out double ox, out double oy, out double ux, out double uy, out double len)
    {
        ox = oy = ux = uy = len = 0; int n = pts.Count; if (n < 3) return false;
        // The index wraps into 0..n-1, so a negative or too-large Edge still picks a real edge.
        edge = ((edge % n) + n) % n;
        var a = pts[edge]; var b = pts[(edge + 1) % n];
        double ex = b.X - a.X, ey = b.Y - a.Y, el = Math.Sqrt(ex * ex + ey * ey); if (el < 1) return false;
        double area2 = 0; for (int i = 0; i < n; i++) { var p = pts[i]; var q = pts[(i + 1) % n]; area2 += p.X * q.Y - q.X * p.Y; }
        // The left normal of edge a→b is (-ey, ex). With counter-clockwise vertices (area2 > 0) it
        // points into the polygon. For clockwise input it is flipped, so U always faces inward
        // whatever the drawing direction.
        ux = -ey / el; uy = ex / el; if (area2 < 0) { ux = -ux; uy = -uy; }
        ox = a.X; oy = a.Y;
        // len is the largest projection of any vertex onto U. This is the ramp's run measured from
        // the edge line, not the edge length.
        foreach (var wp in pts) len = Math.Max(len, (wp.X - ox) * ux + (wp.Y - oy) * uy);
        return len > 1;
    }

    /// <summary>Ký hiệu 2D: mũi tên theo hướng dốc + nhãn % dốc; nhãn quá dài thì đặt dọc mép edge.</summary>
    static List<ACadSharp.Entities.Entity> RampSymbol(CadDocument doc, IList<CSMath.XY> pts, int edge, double z0, double z1)
    {
        var outp = new List<ACadSharp.Entities.Entity>();
        if (!RampAxis(pts, edge, out var ox, out var oy, out var ux, out var uy, out var len)) return outp;
        var a = pts[edge % pts.Count]; var b = pts[(edge + 1) % pts.Count];
        double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
        double S = KtDims.Scale(doc);                        // tỷ lệ bản vẽ
        double axWorld = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        double tipX = mx + ux * len * 0.15, tipY = my + uy * len * 0.15;          // điểm đầu thân mũi tên, gần mép edge
        double baseX = mx + ux * len * 0.85, baseY = my + uy * len * 0.85;        // đầu mũi tên, phía xa mép edge
        double hs = Math.Min(len * 0.12, 3 * S);
        var ly = KtWalls.EnsureLayer(doc, RampLayer);
        var tri = new LwPolyline { Layer = ly };
        foreach (var p in new[] { new CSMath.XY(tipX, tipY), new CSMath.XY(baseX, baseY),
            new CSMath.XY(baseX - ux * hs - uy * hs * 0.5, baseY - uy * hs + ux * hs * 0.5),
            new CSMath.XY(baseX, baseY),
            new CSMath.XY(baseX - ux * hs + uy * hs * 0.5, baseY - uy * hs - ux * hs * 0.5) })
            tri.Vertices.Add(new LwPolyline.Vertex(p));
        outp.Add(tri);
        // nhãn % dốc cạnh thân mũi tên; dài quá chiều dốc → đặt dọc mép edge về phía đầu b
        double slopePct = Math.Abs(z1 - z0) / len * 100;
        // The angle is turned by 180° when it points left of vertical, so the label never reads
        // upside down.
        double th = Math.Atan2(uy, ux); if (th > Math.PI / 2 + 1e-6 || th < -(Math.PI / 2 + 1e-6)) th += Math.PI;   // chữ không lộn ngược
        var org = new CSMath.XYZ((tipX + baseX) / 2 - uy * 2 * S, (tipY + baseY) / 2 + ux * 2 * S, 0);
        string ltxt = "DỐC i = " + slopePct.ToString("0.#", CI) + "%";
        var tstyle = KtDoors.KtTextStyle(doc);
        double ltw = ltxt.Length * 0.75 * 2.5 * S;                       // ước lượng bề rộng chữ, đo thật nếu được
        // The width guess is 0.75 of the text height per character. A measured width replaces it
        // when measuring succeeds, and any failure keeps the guess.
        try { DimGen.TextBox(ltxt, tstyle, 2.5 * S, out var _w, out var _h, out var _a); if (_w > 0) ltw = _w; } catch { }
        var alignV = TextVerticalAlignmentType.Bottom;
        // The label moves to run along the edge only when it fills more than 90% of the run and
        // the edge has room for it plus a 6·S margin. Otherwise it stays beside the arrow shaft.
        if (ltw > 0.9 * len && axWorld > ltw + 6 * S)
        {
            double ax = (b.X - a.X) / axWorld, ay = (b.Y - a.Y) / axWorld;
            double selfX = mx + ux * len / 2, selfY = my + uy * len / 2;
            // sgn picks the side toward vertex b, and the label centre sits half its width plus
            // one text height from the ramp's mid-point.
            double rsq = ltw / 2 + 2.5 * S, sgn = ((b.X - mx) * ax + (b.Y - my) * ay) > 0 ? 1 : -1;   // phía đầu b của mép
            org = new CSMath.XYZ(selfX + sgn * ax * rsq, selfY + sgn * ay * rsq, 0);
            th = Math.Atan2(ay, ax); if (th > Math.PI / 2 + 1e-6 || th < -(Math.PI / 2 + 1e-6)) th += Math.PI;       // chữ dọc mép, không lộn ngược
            alignV = TextVerticalAlignmentType.Middle;
        }
        var lab = new TextEntity { Value = ltxt, Height = 2.5 * S, Rotation = th,
            InsertPoint = org, AlignmentPoint = org, Layer = ly,
            HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = alignV };
        if (tstyle != null) lab.Style = tstyle;
        outp.Add(lab);
        return outp;
    }

    // ---- lỗ mở trên tường ----
    public static KtElems.Opening? OpeningOf(ACadSharp.Entities.Entity e)
    {
        var v = Kx.Values(e, OpeningApp);
        if (v.Count < 3) return null;
        double D(int i, double d) => v.Count > i ? (v[i] is double x ? x : v[i] is short s ? s : v[i] is int n ? n : d) : d;
        return new Opening { W = Math.Max(1, D(0, 1000)), H = Math.Max(1, D(1, 2100)), Sill = Math.Max(0, D(2, 0)) };
    }
    /// <summary>Loại ký hiệu lỗ theo mốc mặt cắt: C lỗ không chạm mốc (bậu ≥ mốc hoặc đỉnh ≤ mốc), B lỗ vượt mốc có bậu, A lỗ vượt mốc từ sàn.</summary>
    public static char OpeningKind(double h, double sill) => sill >= PlanCut || sill + h <= PlanCut ? 'C' : sill > 1 ? 'B' : 'A';
    static string N0(double v) => Math.Round(v).ToString("0", CI);
    /// <summary>Block ký hiệu lỗ mở mặt bằng: khung W×t theo loại A (hai cạnh dọc nét đứt), B (nét liền), C (khung nét đứt + chéo X). Block cùng tên có sẵn thì dùng lại.</summary>
    public static BlockRecord OpeningBlock(CadEditor ed, double w, double t, char kind)
    {
        var doc = ed.Doc;
        // The name carries width, thickness rounded to whole mm, and kind. Openings that round
        // alike share one block, and a block already present under the name is returned unchanged.
        var name = "LORLEFEN_LOMO_" + N0(w) + "X" + N0(t) + "_" + kind;
        if (doc.BlockRecords.TryGetValue(name, out var ex)) return ex;
        var rec = new BlockRecord(name);
        double S = KtDoors.KtScale(doc);
        double y0 = -t / 2, y1 = t / 2;
        var hid = KtWalls.EnsureLinetype(doc, "KT-02-13");
        System.Action<double, double, double, double, bool> add = (xa, ya, xb, yb, dash) =>
        {
            var L = new ACadSharp.Entities.Line(new CSMath.XYZ(xa, ya, 0), new CSMath.XYZ(xb, yb, 0));
            if (dash && hid != null) { L.LineType = hid; L.LineTypeScale = S; }
            rec.Entities.Add(L);
        };
        if (kind != 'C') { add(0, y0, 0, y1, false); add(w, y0, w, y1, false); }   // hai mép đầu lỗ
        if (kind == 'A') { add(0, y0, w, y0, true); add(0, y1, w, y1, true); }            // hai cạnh dọc nét đứt
        else if (kind == 'B') { add(0, y0, w, y0, false); add(0, y1, w, y1, false); }     // hai cạnh dọc nét liền
        else { add(0, y0, w, y0, true); add(w, y0, w, y1, true); add(w, y1, 0, y1, true); add(0, y1, 0, y0, true); add(0, y0, w, y1, true); add(0, y1, w, y0, true); }   // khung nét đứt + chéo X
        // The block record is built above but joins the document only through this undoable
        // action. The Contains check keeps a redo from adding it twice.
        ed.RunFn("Tạo block " + name, () => { if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(rec); }, () => { });
        return rec;
    }
    /// <summary>Mã ký hiệu lỗ tường LM1.. theo (rộng,cao,bậu): lỗ giống nhau (dung sai 0,5mm) dùng chung mã, mã mới = số nhỏ nhất chưa dùng (không tính <paramref name="except"/>).</summary>
    public static string OpeningCode(CadDocument doc, double w, double h, double sill, ACadSharp.Entities.Entity? except = null)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in doc.Entities)
        {
            // Skipping `except` stops an opening being edited from matching, or reserving, its own
            // current code.
            if (ReferenceEquals(e, except) || !Kx.Has(e, OpeningApp)) continue;
            var q = Kx.Values(e, "KT_QTY");
            var sym = q.Count >= 2 ? Convert.ToString(q[1], CI) : null;
            if (string.IsNullOrEmpty(sym)) continue;
            var op = OpeningOf(e);
            // The first opening within 0.5 mm on width, height and sill hands back its code at
            // once, so identical openings share a symbol. Codes checked only up to that point are
            // all that reach `used`.
            if (op != null && Math.Abs(op.W - w) < 0.5 && Math.Abs(op.H - h) < 0.5 && Math.Abs(op.Sill - sill) < 0.5) return sym;
            used.Add(sym);
        }
        int k = 1;
        while (used.Contains("LM" + k)) k++;
        return "LM" + k;
    }
    /// <summary>Gắn dữ liệu lỗ mở vào Insert mặt bằng (XData + QTY 'D', kind LO MO).</summary>
    static void TagOpening(ACadSharp.Entities.Insert ins, double w, double t, double h, double sill, string code, string floor)
    {
        // KT_OPENING stores thickness at index 2 and width at index 1. SetOpening reads them back
        // from those positions.
        Kx.Set(ins, "KT_OPENING", 0.0, w, t); Kx.Set(ins, "KT_FOOT", 0.0, 0.0, 0.0);
        Kx.Set(ins, OpeningApp, w, h, sill);
        Kx.Set(ins, "KT_QTY", "D", code, floor ?? "", "LO MO", h, sill);
        // Kind C does not cross the plan cut, so it is flagged not to cut the wall. Other kinds
        // clear the flag, so a resize can switch it either way.
        if (OpeningKind(h, sill) == 'C') Kx.Set(ins, NoCutApp, (short)1); else Kx.Remove(ins, NoCutApp);
    }

    /// <summary>Đặt lỗ mở rộng w × cao h, bậu sill (mm) trên tường tại điểm click: chèn block ký hiệu, gắn dữ liệu lỗ và dựng lại tường chủ; Insert tạo ra trả qua `made`. null = OK, chuỗi = lỗi.</summary>
    public static string? PlaceOpening(CadEditor ed, ACadSharp.Entities.Entity wall, double px, double py,
        double w, double h, double sill, out ACadSharp.Entities.Insert? made)
    {
        made = null;
        var doc = ed.Doc;
        // SetOpening applies the same limits, so both entry points accept the same sizes.
        if (w < 50 || h < 50 || sill < 0) return "Rộng / cao cần ≥ 50, bậu ≥ 0";
        var hit = KtDoors.WallPick(doc, wall, px, py, out var why); if (hit == null) return why;
        double cx = hit.PickX;
        // The opening must lie inside the picked wall run, with 0.5 mm slack at each end.
        if (cx - w / 2 < -0.5 || cx + w / 2 > hit.Len + 0.5) return "Lỗ mở vượt đầu đoạn / góc tường (đoạn dài " + N0(hit.Len) + "). Chọn vị trí khác hoặc giảm bề rộng.";
        // The frame thickness is the wall depth rounded to 10 mm, at least 10. A depth of 215
        // gives 220.
        double t = Math.Max(10, 10 * Math.Floor(hit.Depth / 10 + 0.5));     // bề dày khung theo tường thực, làm tròn 10mm
        double a = hit.A, cos = Math.Cos(a), sin = Math.Sin(a);
        // The point is the opening centre along the wall, moved half the wall depth to the side
        // given by YSign.
        double px2 = hit.OrgX + cos * cx - sin * (hit.YSign * hit.Depth / 2), py2 = hit.OrgY + sin * cx + cos * (hit.YSign * hit.Depth / 2);
        char kind = OpeningKind(h, sill);
        var wq = Kx.Values(wall, "KT_QTY"); string floor = wq.Count >= 3 ? Convert.ToString(wq[2], CI) ?? "" : "";
        string code = OpeningCode(doc, w, h, sill);
        ed.Begin("Lỗ mở tường");
        try
        {
            var blk = OpeningBlock(ed, w, t, kind);
            var ins = CadEditor.InsertOf(blk);
            ins.Rotation = a;
            // The insert point is the left end of the opening, half the width back from the centre
            // along the wall angle. The block is drawn from x = 0 to x = w.
            ins.InsertPoint = new CSMath.XYZ(px2 - cos * w / 2, py2 - sin * w / 2, 0);
            ins.Layer = KtWalls.EnsureLayer(doc, OpeningLayer);
            TagOpening(ins, w, t, h, sill, code, floor);
            var src = KtDoors.Source(ed, wall, out why);
            // Returning here is still inside the try, so End runs and the undo group is closed.
            if (src == null) return why;
            Kx.Set(ins, "KT_HOST", src.Handle);
            ed.AddEntities(new List<ACadSharp.Entities.Entity> { ins }, "Lỗ mở tường");
            // The host wall is rebuilt after the opening exists, so the new hole is included.
            KtEdit.RebuildHosts(ed, new[] { src.Handle });  // dựng lại tường chủ
            made = ins;
            return null;
        }
        finally { ed.End(); }
    }
    /// <summary>Sửa kích thước lỗ mở đã đặt: giữ tâm lỗ, đổi block ký hiệu theo loại, cập nhật dữ liệu và dựng lại tường chủ. Trả null = OK hoặc chuỗi lỗi.</summary>
    public static string? SetOpening(CadEditor ed, ACadSharp.Entities.Insert ins, double w, double h, double sill)
    {
        var op = OpeningOf(ins); if (op == null) return "Không phải lỗ mở tường";
        if (w < 50 || h < 50 || sill < 0) return "Rộng / cao cần ≥ 50, bậu ≥ 0";
        var od = Kx.Values(ins, "KT_OPENING").OfType<double>().ToList();
        // Thickness falls back to 200 when the stored opening data is short.
        double t = od.Count >= 3 ? od[2] : 200;
        // giữ tâm lỗ: dời điểm chèn nửa phần chênh bề rộng
        double odW = od.Count >= 2 ? od[1] : op.W;
        // Keeps the centre fixed. The insert point moves along the rotation by half the width
        // change, scaled by XScale. Going from 1200 to 900 wide moves it 150 forward.
        double wl = ins.XScale * (odW - w) / 2;
        var ip = new CSMath.XYZ(ins.InsertPoint.X + Math.Cos(ins.Rotation) * wl, ins.InsertPoint.Y + Math.Sin(ins.Rotation) * wl, ins.InsertPoint.Z);
        var qty = Kx.Values(ins, "KT_QTY");
        string floor = qty.Count >= 3 ? Convert.ToString(qty[2], CI) ?? "" : "";
        // `ins` is passed as the exception, so unchanged sizes keep the current code and a change
        // finds another match or a free number.
        string code = OpeningCode(ed.Doc, w, h, sill, ins);     // cùng (rộng,cao,bậu) → dùng chung mã; đổi → mã chưa dùng số nhỏ nhất
        ulong host = Kx.Handle(ins, "KT_HOST");
        ed.Begin("Sửa lỗ mở");
        try
        {
            // block ký hiệu thay theo loại, undo/redo qua action
            var nb = OpeningBlock(ed, w, t, OpeningKind(h, sill));
            var old = ins.Block;
            // The block is swapped only when kind or size gives a different block, and the swap
            // goes through an action so undo puts the old one back.
            if (!ReferenceEquals(old, nb)) ed.RunFn("Đổi ký hiệu lỗ mở",
                () => DynBlock.InsBlock.SetValue(ins, nb), () => DynBlock.InsBlock.SetValue(ins, old), new() { ins });
            ed.EditProps(new[] { ins }, e =>
            {
                var o = (ACadSharp.Entities.Insert)e;
                o.InsertPoint = ip;
                TagOpening(o, w, t, h, sill, code, floor);
            }, "Sửa lỗ mở");
            // A handle of 0 means no host was recorded, so no wall is rebuilt.
            if (host != 0) KtEdit.RebuildHosts(ed, new[] { host });   // dựng lại tường chủ
        }
        finally { ed.End(); }
        return null;
    }

    public static G3? SegBox(double x0, double y0, double x1, double y1, double w, double zb, double zt, string layer, string what, int rgb, double off = 0)
    {
        double dx = x1 - x0, dy = y1 - y0, len = Math.Sqrt(dx * dx + dy * dy);
        // Segments shorter than 1e-6, or boxes lower than 0.5 mm, give no piece. Callers go
        // through Add, which drops nulls.
        if (len < 1e-6 || zt - zb < 0.5) return null;
        // The box spans w across the segment, centred on an offset `off` along the left normal.
        double nx = -dy / len, ny = dx / len, o0 = off - w / 2, o1 = off + w / 2;
        return new G3 { Q = new List<double[]> { new[] { x0 + nx * o0, y0 + ny * o0 }, new[] { x1 + nx * o0, y1 + ny * o0 }, new[] { x1 + nx * o1, y1 + ny * o1 }, new[] { x0 + nx * o1, y0 + ny * o1 } }, Zb = zb, Zt = zt, Layer = layer, What = what, Rgb = rgb };
    }
    public static G3? Post(double x, double y, double ux, double uy, double a, double zb, double zt, string layer, string what, int rgb)
        => SegBox(x - ux * a / 2, y - uy * a / 2, x + ux * a / 2, y + uy * a / 2, a, zb, zt, layer, what, rgb);
    static void Add(List<G3> o, G3? g) { if (g != null) o.Add(g); }

    /// <summary>Lan can: xây/song sắt/kính + tay vịn, trụ.</summary>
    public static List<G3> RailPieces(List<double[]> path, bool closed, KtElems.Rail r)
    {
        var o = new List<G3>(); int n = path.Count; if (n < 2) return o;
        var seg = new List<double[]>();
        for (int i = 0; i + 1 < n; i++) seg.Add(new[] { path[i][0], path[i][1], path[i + 1][0], path[i + 1][1] });
        if (closed && n > 2) seg.Add(new[] { path[n - 1][0], path[n - 1][1], path[0][0], path[0][1] });
        double H = r.H;
        if (r.Kind == 0)
        {
            foreach (var s in seg)
            {
                double dx = s[2] - s[0], dy = s[3] - s[1], len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1) continue;
                dx /= len; dy /= len; double hw = r.T / 2;
                // Each wall piece is lengthened by half its thickness at both ends, so pieces
                // overlap and close the corners.
                Add(o, SegBox(s[0] - dx * hw, s[1] - dy * hw, s[2] + dx * hw, s[3] + dy * hw, r.T, 0, H, "KT-3D-LANCAN", "lan can xây", -1));
            }
            return o;
        }
        bool glass = r.Kind == 2;
        int rgb = glass ? InoxRgb : SteelRgb; string ly = "KT-3D-LANCAN";
        double hw2 = r.Hw;                                       // cỡ tiết diện tay vịn
        double topZ = H - hw2;                                   // đáy tay vịn
        var pr = r.ProfPts;
        if (pr != null)                                          // tay vịn theo tiết diện tự vẽ: quét dọc đường tâm
        {
            // With a drawn profile the handrail bottom is H minus the profile height. Posts and
            // infill stop there.
            topZ = H - ProfSize(pr)[1];                          // đáy tiết diện: đỉnh profile nằm ở H
            // A closed path repeats its first point so the sweep runs all the way round.
            var sl = path.Select(q => new[] { q[0], q[1] }).ToList(); if (closed) sl.Add(new[] { path[0][0], path[0][1] });
            var ft = KtFamGeo.Sweep(sl, H, pr);
            if (ft.Count > 0) o.Add(new G3 { Tris = ft, Layer = ly, What = "tay vịn", Rgb = rgb });
        }
        // trụ trên mọi đoạn; tay vịn, thanh dưới, kính hoặc song theo loại
        var posts = new List<double[]>();
        foreach (var s in seg)
        {
            double dx = s[2] - s[0], dy = s[3] - s[1], len = Math.Sqrt(dx * dx + dy * dy); if (len < 1) continue;
            double ux = dx / len, uy = dy / len;
            // Posts are spaced evenly and never more than Kp apart. A run of 4000 with Kp 1500
            // gives 3 posts, at 0, 1333 and 2667. The far end belongs to the next segment's first
            // post.
            int np = Math.Max(1, (int)Math.Ceiling(len / r.Kp));     // cột: chia đều mỗi đoạn, khoảng ≤ Kp
            for (int j = 0; j < np; j++) posts.Add(new[] { s[0] + dx * j / np, s[1] + dy * j / np, ux, uy });
            if (pr == null)                                          // profile tự vẽ: tay vịn đã sweep thành solid liên tục
            {
                if (r.HRound)                                    // tay vịn ống tròn: quét tiết diện tròn Ø Hw
                {
                    var circ = Enumerable.Range(0, 12).Select(i => new[] { hw2 / 2 * Math.Cos(i * Math.PI / 6), hw2 / 2 * Math.Sin(i * Math.PI / 6) }).ToList();
                    var tris = KtFamGeo.Sweep(new List<double[]> { new[] { s[0], s[1] }, new[] { s[2], s[3] } }, H - hw2 / 2, circ);
                    if (tris.Count > 0) o.Add(new G3 { Tris = tris, Layer = ly, What = "tay vịn", Rgb = rgb });
                }
                else Add(o, SegBox(s[0], s[1], s[2], s[3], hw2, topZ, H, ly, "tay vịn", rgb));
            }
            if (!glass && r.Bottom) Add(o, SegBox(s[0], s[1], s[2], s[3], 30, 80, 110, ly, "thanh dưới", rgb));
            if (glass)                                            // tấm kính suốt giữa các trụ, khe 5mm 2 bên
            {
                for (int j = 0; j < np; j++)
                {
                    // Each glass pane is pulled back from both posts by half the post size plus 5
                    // mm.
                    double f0 = (double)j / np, f1 = (double)(j + 1) / np, ce = (r.Pw / 2 + 5) / len;
                    Add(o, SegBox(s[0] + dx * (f0 + ce), s[1] + dy * (f0 + ce), s[0] + dx * (f1 - ce), s[1] + dy * (f1 - ce), r.Gt, 100, topZ - 10, "KT-3D-KINH", "kính lan can", GlassRgb));
                }
            }
            else
            {
                // The baluster count is rounded from the spacing Bs. The loop starts at 1, so no
                // baluster lands on the segment start, where a post stands.
                int nb = Math.Max(1, (int)Math.Round(len / r.Bs));
                // Balusters start above the bottom rail, whose top is at 110, when that rail
                // exists.
                double bz = r.Bottom ? 110 : 0;
                for (int j = 1; j < nb; j++)
                {
                    double f = (double)j / nb; double px = s[0] + dx * f, py = s[1] + dy * f;
                    if (r.BRound)   // song tròn: đa giác 8 cạnh Ø Bw
                        o.Add(new G3 { Loops = new List<List<double[]>> { Enumerable.Range(0, 8).Select(i => new[] {
                            px + r.Bw / 2 * Math.Cos(i * Math.PI / 4), py + r.Bw / 2 * Math.Sin(i * Math.PI / 4) }).ToList() },
                            Zb = bz, Zt = topZ, Layer = ly, What = "song lan can", Rgb = rgb });
                    else Add(o, Post(px, py, ux, uy, r.Bw, bz, topZ, ly, "song lan can", rgb));
                }
            }
        }
        // Only an open path needs an extra post at its last point. A closed path gets it from the
        // first segment.
        if (!closed && seg.Count > 0)
        {
            var e = seg[^1]; double ex = e[2] - e[0], ey = e[3] - e[1], el = Math.Sqrt(ex * ex + ey * ey);
            if (el > 1) { posts.Add(new[] { e[2], e[3], ex / el, ey / el }); }    // trụ cuối đường hở
        }
        foreach (var p in posts) Add(o, Post(p[0], p[1], p[2], p[3], r.Pw, 0, topZ, ly, "trụ lan can", rgb));
        return o;
    }

    /// <summary>Vách kính mặt dựng: đố đứng + đố ngang + ô kính/đặc/lam/cửa sổ/family, ô cửa.</summary>
    public static List<G3> CurtainPieces(List<double[]> path, KtElems.Curtain c, Func<string, KtFamily.Def?>? fam = null)
    {
        var o = new List<G3>();
        string ly = "KT-3D-CUA";
        // The row count is H/Dv rounded, at least 1. H 3000 with Dv 1500 gives 2 rows.
        int rows = Math.Max(1, (int)Math.Round(c.H / c.Dv));
        // The door height is capped so the door head transom still fits under the top.
        double z0 = c.Z0, z1 = c.Z0 + c.H, doorH = Math.Min(c.DoorH, c.H - c.Mw);
        int cell = 0;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            double x0 = path[i][0], y0 = path[i][1], x1 = path[i + 1][0], y1 = path[i + 1][1], dx = x1 - x0, dy = y1 - y0, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) continue;
            double nx = dx / len, ny = dy / len; int w = Math.Max(1, (int)Math.Round(len / c.Du));
            for (int j = 0; j <= w; j++)
            {
                // After the first segment, a segment's first mullion is skipped because the
                // previous segment has already placed it at the shared vertex.
                if (j == 0 && i > 0) continue;                                          // tránh trùng đố đứng ở đỉnh góc
                double f = (double)j / w, px = x0 + dx * f, py = y0 + dy * f;
                Add(o, SegBox(px - nx * c.Mw / 2, py - ny * c.Mw / 2, px + nx * c.Mw / 2, py + ny * c.Mw / 2, c.Md, z0, z1, ly, "đố đứng", AluRgb));
            }
            // đoạn có ô cửa: đố ngang chia theo từng ô thay vì suốt đoạn
            bool slidingSeg = Enumerable.Range(cell, w).Any(c.Doors.Contains);
            if (!slidingSeg)
                for (int r2 = 0; r2 <= rows; r2++)
                {
                    double ztr = z0 + c.H * r2 / rows;
                    // The bottom transom sits on z0, the top one hangs below z1, and the ones
                    // between are centred on the row line.
                    double ztp = r2 == 0 ? ztr : r2 == rows ? ztr - c.Mw : ztr - c.Mw / 2;
                    double zbt = ztp + c.Mw;
                    Add(o, SegBox(x0 + nx * c.Mw / 2, y0 + ny * c.Mw / 2, x1 - nx * c.Mw / 2, y1 - ny * c.Mw / 2, c.Md * 0.8, ztp, zbt, ly, "đố ngang", AluRgb));
                }
            for (int jj = 0; jj < w; jj++)
            {
                bool door = c.Doors.Contains(cell + jj);
                // cne is half a mullion width as a fraction of the segment, so cells start and end
                // at mullion faces.
                double f0 = (double)jj / w, f1 = (double)(jj + 1) / w, cne = c.Mw / 2 / len;
                double ax0 = x0 + dx * (f0 + cne), ay0 = y0 + dy * (f0 + cne), ax1 = x0 + dx * (f1 - cne), ay1 = y0 + dy * (f1 - cne);
                if (slidingSeg)                                                         // đố ngang theo từng ô, ô cửa bỏ phần trong chiều cao cửa
                    for (int r2 = 0; r2 <= rows; r2++)
                    {
                        double ztr = z0 + c.H * r2 / rows;
                        double ztp = r2 == 0 ? ztr : r2 == rows ? ztr - c.Mw : ztr - c.Mw / 2;
                        double zbt = ztp + c.Mw;
                        // In a door cell, transoms that would cross the door height are left out.
                        if (door && ztp < z0 + doorH + 1) continue;
                        Add(o, SegBox(ax0, ay0, ax1, ay1, c.Md * 0.8, ztp, zbt, ly, "đố ngang", AluRgb));
                    }
                if (door)
                {
                    // ô cửa: đố đầu cửa, cánh, kính cửa và tay nắm
                    Add(o, SegBox(ax0, ay0, ax1, ay1, c.Md * 0.8, z0 + doorH, z0 + doorH + c.Mw, ly, "đố đầu cửa", AluRgb));
                    Add(o, SegBox(ax0, ay0, ax1, ay1, 40, z0, z0 + doorH, ly, "cánh cửa vách kính", AluRgb));
                    double ce = 60.0 / len;                                             // khe 60mm hai bên kính cửa
                    Add(o, SegBox(x0 + dx * (f0 + cne + ce), y0 + dy * (f0 + cne + ce), x0 + dx * (f1 - cne - ce), y0 + dy * (f1 - cne - ce), 12, z0 + 100, z0 + doorH - 60, "KT-3D-KINH", "kính cửa vách", GlassRgb));
                    double gx2 = x0 + dx * (f1 - cne - 2 * ce), gy2 = y0 + dy * (f1 - cne - 2 * ce);   // tay nắm
                    Add(o, SegBox(gx2 - nx * 15, gy2 - ny * 15, gx2 + nx * 15, gy2 + ny * 15, 80, z0 + 950, z0 + 1150, ly, "tay nắm", 0xC4C6CC));
                }
                for (int rr = 0; rr < rows; rr++)
                {
                    double zoa = z0 + c.H * rr / rows + (rr == 0 ? c.Mw : c.Mw / 2);
                    double zob = z0 + c.H * (rr + 1) / rows - (rr == rows - 1 ? c.Mw : c.Mw / 2);
                    if (door)
                    {
                        // Panels lying wholly under the door head are dropped, and one that
                        // straddles it is cut to start above the head.
                        if (zob <= z0 + doorH + c.Mw) continue;
                        zoa = Math.Max(zoa, z0 + doorH + c.Mw);
                    }
                    Panel(o, c.PanelAt(cell + jj, rr), ax0, ay0, ax1, ay1, zoa, zob, c, ly, fam);
                }
            }
            // Cell numbers run on across segments. CurtainCell must count them the same way, or
            // panel and door indices shift.
            cell += w;
        }
        return o;
    }
    static void Panel(List<G3> o, string kind, double ax, double ay, double bx, double by, double za, double zb, KtElems.Curtain c, string ly, Func<string, KtFamily.Def?>? fam)
    {
        double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1 || zb - za < 1) return;
        double nx = dx / len, ny = dy / len; char k = string.IsNullOrEmpty(kind) ? 'K' : kind[0];
        if (k == 'D') { Add(o, SegBox(ax, ay, bx, by, 30, za, zb, ly, "ô đặc mặt dựng", 0x8C9096)); return; }
        // Louvers are 50 mm slats every 120 mm, starting 35 above the bottom and stopping 20 below
        // the top.
        if (k == 'L') { for (double zl = za + 35; zl + 50 <= zb - 20; zl += 120) Add(o, SegBox(ax, ay, bx, by, c.Md * 0.9, zl, zl + 50, ly, "lam mặt dựng", 0xB4B9BF)); return; }
        if (k == 'S')
        {
            // The window frame is 50 mm, cut to a quarter of the smaller panel side on small
            // panels.
            double f = Math.Min(50, Math.Min(len, zb - za) / 4);  // khung sill/head/jamb 50mm
            Add(o, SegBox(ax, ay, bx, by, 60, za, za + f, ly, "khung cửa sổ mặt dựng", 0x5E646C));
            Add(o, SegBox(ax, ay, bx, by, 60, zb - f, zb, ly, "khung cửa sổ mặt dựng", 0x5E646C));
            Add(o, SegBox(ax, ay, ax + nx * f, ay + ny * f, 60, za + f, zb - f, ly, "khung cửa sổ mặt dựng", 0x5E646C));
            Add(o, SegBox(bx - nx * f, by - ny * f, bx, by, 60, za + f, zb - f, ly, "khung cửa sổ mặt dựng", 0x5E646C));
            Add(o, SegBox(ax + nx * f, ay + ny * f, bx - nx * f, by - ny * f, 8, za + f, zb - f, "KT-3D-KINH", "kính cửa sổ mặt dựng", GlassRgb, 15));
            return;
        }
        // ô family: "Ten" hoặc "Ten|diemMo" sau 2 ký tự đầu; tham số rộng/cao lấy theo ô
        if (k == 'F')
        {
            string payload = kind.Length > 2 ? kind.Substring(2) : "";
            int bar = payload.IndexOf('|');
            string fname = bar >= 0 ? payload.Substring(0, bar) : payload;
            string pin = bar >= 0 ? payload.Substring(bar + 1) : null!;
            var fd = fam != null && fname.Length > 0 ? fam(fname!) : null;
            KtFamily.Result? r = null;
            if (fd != null)
            {
                var o2 = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var pa in fd.Params)
                {
                    var nm = (pa.Name ?? "").Trim().ToUpperInvariant();
                    // Family width and height parameters, recognised by a set of names and case
                    // ignored, are set to the cell size rounded to mm.
                    if (nm == "W" || nm == "B" || nm == "RONG" || nm == "WIDTH" || nm == "RỘNG") o2[pa.Name] = Math.Round(len);
                    else if (nm == "H" || nm == "CAO" || nm == "HEIGHT") o2[pa.Name] = Math.Round(zb - za);
                }
                try { r = KtFamily.Eval(fd, string.IsNullOrEmpty(pin) ? null : pin, o2); } catch { r = null; }
            }
            if (r == null || !r.Ok || r.Boxes.Count == 0) { Add(o, SegBox(ax, ay, bx, by, 30, za, zb, ly, "tấm family (thiếu " + fname + ")", 0x8C9096)); return; }
            // khung family: chuẩn hóa vào ô (U dọc tường, Y dày, Z lên) — mỗi hộp ra một G3 đúng RGB (gồm kính)
            double fx0c = r.Boxes.Min(q => Math.Min(q.X0, q.X1)), fx1c = r.Boxes.Max(q => Math.Max(q.X0, q.X1));
            double fy0c = r.Boxes.Min(q => Math.Min(q.Y0, q.Y1)), fy1c = r.Boxes.Max(q => Math.Max(q.Y0, q.Y1));
            double fz0c = r.Boxes.Min(q => Math.Min(q.Z0, q.Z1));
            // The family is centred along the cell and its lowest box is lowered to sit on za. Its
            // thickness is centred on the wall line through ymid.
            double useg = Math.Max(0, (len - (fx1c - fx0c)) / 2), ymid = (fy0c + fy1c) / 2, zlift = fz0c;
            foreach (var q in r.Boxes)
            {
                // Boxes are clipped to the cell width and to its top.
                double u0 = Math.Max(0, useg + Math.Min(q.X0, q.X1) - fx0c), u1 = Math.Min(len, useg + Math.Max(q.X0, q.X1) - fx0c);
                double zc0 = za + Math.Min(q.Z0, q.Z1) - zlift, zc1 = Math.Min(zb, za + Math.Max(q.Z0, q.Z1) - zlift);
                if (u1 - u0 < 0.5 || zc1 - zc0 < 0.5) continue;
                Add(o, SegBox(ax + nx * u0, ay + ny * u0, ax + nx * u1, ay + ny * u1, Math.Abs(q.Y1 - q.Y0), zc0, zc1, q.Glass ? "KT-3D-KINH" : ly, "tấm family " + fname, q.Rgb, (q.Y0 + q.Y1) / 2 - ymid));
            }
            return;
        }
        Add(o, SegBox(ax, ay, bx, by, 10, za, zb, "KT-3D-KINH", "kính mặt dựng", GlassRgb));
    }

    /// <summary>Chỉ số ô trên polyline vách kính 2D (khớp thứ tự cell+=w của CurtainPieces) tại điểm gần nhất (x,y) — hoặc -1.</summary>
    public static int CurtainCell(List<double[]> path, KtElems.Curtain c, double x, double y)
    {
        // bd starts at 1000, so a point more than 1000 from every segment finds no cell.
        int cell = 0, best = -1; double bd = 1000;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            double x0 = path[i][0], y0 = path[i][1], dx = path[i + 1][0] - x0, dy = path[i + 1][1] - y0, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) continue;
            int w = Math.Max(1, (int)Math.Round(len / c.Du));
            double f = ((x - x0) * dx + (y - y0) * dy) / (len * len);
            // Only points whose projection falls on the segment, end points included, are tested.
            if (f >= -1e-9 && f <= 1 + 1e-9)
            {
                double d = Math.Abs((x - x0) * dy - (y - y0) * dx) / len;
                // The cell is the slot under the projection, clamped to 0..w-1.
                if (d < bd) { bd = d; best = cell + Math.Min(w - 1, Math.Max(0, (int)Math.Floor(f * w))); }
            }
            cell += w;
        }
        return best;
    }

    /// <summary>Đường dốc: bản dốc dày T, mặt trên nội suy từ Z0 tại mép edge đến Z1 ở phía xa nhất.</summary>
    public static List<G3> RampPieces(IList<CSMath.XY> pts, KtElems.Ramp r)
    {
        var o = new List<G3>();
        if (!RampAxis(pts, r.Edge, out double ox, out double oy, out double ux, out double uy, out double len)) return o;
        var top = pts.Select(p =>
        {
            // The fraction along U is clamped to 0..1, so each vertex height lies between Z0 and
            // Z1.
            double f = Math.Max(0, Math.Min(1, ((p.X - ox) * ux + (p.Y - oy) * uy) / len));
            return new[] { p.X, p.Y, r.Z0 + (r.Z1 - r.Z0) * f };
        }).ToList();
        o.Add(new G3 { Top = top, T = r.T, Layer = "KT-3D-SAN", What = "đường dốc", Rgb = RampRgb });
        return o;
    }

    public static List<CSMath.XY> Pts(ACadSharp.Entities.LwPolyline pl)    // lật x khi pháp tuyến âm
    {
        var o = new List<CSMath.XY>(); double s = pl.Normal.Z < 0 ? -1 : 1;
        foreach (var v in pl.Vertices) o.Add(new CSMath.XY(s * v.Location.X, v.Location.Y));
        return o;
    }
}
