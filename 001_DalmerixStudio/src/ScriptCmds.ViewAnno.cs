/*
 * Script commands for on-screen 2D display switches (room colour fill, room legend, lower-storey
 * underlay), 3D viewing, section plans cut from 3D, and per-category visibility overrides (V/G).
 * Each command is an iterator that yields an Ask prompt and then reads the user's reply from c.R,
 * so the code after each yield only runs once the reply has arrived. The 2D switches flip static
 * View2D flags and call View2DNotify before reporting. Every 3D command goes through View3D, which
 * sends a verb and numbers to View3DHook and stops on a missing hook or an error string. The V/G
 * commands read a view state from the model or from the first chosen Layout viewport, edit it, and
 * write it back through KtModelVis.SetView or SetViewportView.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Because this is an iterator, the setter runs only when the caller enumerates the result. It
    /// yields no prompt, so one enumeration applies the setting, notifies and prints the summary.
    /// </summary>
    private static IEnumerable<Ask> View2DSet(ScriptCtx c, Action set)
    {
        set();
        View2DNotify();
        c.Note("Hiển thị 2D: " + View2DSummary()
            + " (chỉ trên màn hình — bản in như bản vẽ)");
        yield break;
    }

    private static IEnumerable<Ask> RoomLegendCmd(ScriptCtx c)
    {
        View2D.RoomLegend = !View2D.RoomLegend;
        View2DNotify();
        // When the legend is on, the message depends on RoomFill: with fill on it names the
        // drawing-area corner, and with fill off it says the legend appears once ROOMCOLORFILL is
        // on.
        c.Note(!View2D.RoomLegend
            ? "Chú giải màu phòng: tắt"
            : View2D.RoomFill
                ? "Chú giải màu phòng: bật — góc dưới phải khung vẽ"
                : "Chú giải màu phòng: bật — hiện khi tô màu phòng (ROOMCOLORFILL)");
        yield break;
    }

    // ---------- tô màu phòng (ROOMCOLORFILL) ----------

    private static IEnumerable<Ask> RoomSchemeCmd(ScriptCtx c)
    {
        var cur = CultureInfo.InvariantCulture;
        // Maps scheme index 0, 1, 2 to the letters L, D, T for the default shown in the prompt.
        // For example, RoomScheme 1 gives "D".
        var dft = "LDT".Substring(View2D.RoomScheme, 1);
        yield return c.Key("tô màu phòng theo [L loại phòng / D diện tích / T tên phòng] <" + dft + ">",
            "L D T", dft);
        // A reply that matches none of the three letters leaves the current scheme as it is.
        View2D.RoomScheme = c.R.Is("D") ? 1 : c.R.Is("T") ? 2 : c.R.Is("L") ? 0 : View2D.RoomScheme;
        // Choosing a scheme always turns the fill on. It does not toggle it as ROOMCOLORFILL does.
        View2D.RoomFill = true;
        View2DNotify();
        List<Tuple<string, SkiaSharp.SKColor, int, double>> lg = null;
        // Any exception from Legend is swallowed and lands in the "no rooms yet" branch, the same
        // as a null or empty list.
        try { lg = View2DModel.Legend(c.Ed.ModelCs.Scene); }
        catch { }
        if (lg == null || lg.Count == 0)
            c.Note("Tô màu phòng theo " + View2D.SchemeNames[View2D.RoomScheme].ToLowerInvariant()
                + " — bản vẽ chưa có phòng (PHONG)");
        else
            c.Note(string.Format(cur, "Tô màu phòng theo {0}: {1} phòng — {2}",
                View2D.SchemeNames[View2D.RoomScheme].ToLowerInvariant(),
                lg.Sum(t => t.Item3), string.Join(", ", lg.Select(
                    t => t.Item1 + " " + t.Item3 + " (" + t.Item4.ToString("0.0", cur) + " m²)"))));
    }

    /// <summary>
    /// Unlike RoomSchemeCmd, this flips the fill, and it passes each legend label through Lang.X
    /// before lowercasing it.
    /// </summary>
    private static IEnumerable<Ask> RoomColorFillCmd(ScriptCtx c)
    {
        View2D.RoomFill = !View2D.RoomFill;
        View2DNotify();
        // Turning the fill off returns before the legend is built, so no scene query is made.
        if (!View2D.RoomFill) { c.Note("Tô màu phòng: tắt"); yield break; }
        List<Tuple<string, SkiaSharp.SKColor, int, double>> lg = null;
        try { lg = View2DModel.Legend(c.Ed.ModelCs.Scene); }
        catch { }
        if (lg == null || lg.Count == 0)
            c.Note("Tô màu phòng: bật — bản vẽ chưa có phòng (lệnh PHONG đặt nhãn phòng có biên)");
        else
            c.Note(string.Format(
                CultureInfo.InvariantCulture, "Tô màu phòng: {0} phòng — {1}",
                lg.Sum(t => t.Item3),
                string.Join(", ", lg.Select(
                    t => Lang.X(t.Item1).ToLowerInvariant() + " " + t.Item3 + " ("
                        + t.Item4.ToString("0.0", CultureInfo.InvariantCulture) + " m²)"))));
    }

    // ---------- nen tang duoi (PLANUNDERLAY) ----------

    private static IEnumerable<Ask> PlanUnderlayCmd(ScriptCtx c)
    {
        View2D.Underlay = !View2D.Underlay;
        View2DNotify();
        if (!View2D.Underlay) { c.Note("Nền tầng dưới: tắt"); yield break; }
        var n = 0;
        // A failed query or a null result counts as zero storeys, which prints the hint about
        // needing two storeys with plan areas.
        try { var us = View2DModel.Unders(c.Ed.ModelCs.Scene); n = us != null ? us.Count : 0; }
        catch { }
        c.Note(n > 0
            ? "Nền tầng dưới: bật — " + n.ToString() + " tầng hiện mờ hình tầng ngay dưới (theo vùng tầng TANG)"
            : "Nền tầng dưới: bật — dự án chưa có hai tầng có vùng mặt bằng (lệnh TANG)");
    }

    // ---------- 3D ----------

    private static void RegView3D()
    {
        // Each Reg call gives a command name, a display title, a space-separated list of further
        // names and the handler. The four isometric commands reuse Preset with the short
        // Vietnamese keys that PresetDir also accepts.
        Reg("VPOINT", "ĐIỂM NHÌN 3D", "-VP VP DIEMNHIN", VPointCmd);
        Reg("VIEW3D", "HƯỚNG NHÌN CHUẨN", "XEM3D -VIEW3D HUONGNHIN", View3DCmd);
        Reg("3DORBIT", "XOAY XEM 3D", "3DO ORBIT 3DFORBIT 3DFO XOAY3D", OrbitCmd);
        Reg("VSCURRENT", "KIỂU HIỂN THỊ", "VS SHADEMODE KIEUHIEN", VsCurrentCmd);
        Reg("SWISO", "ĐẲNG CỰ TÂY NAM", "", c => Preset(c, "TN"));
        Reg("SEISO", "ĐẲNG CỰ ĐÔNG NAM", "", c => Preset(c, "DN"));
        Reg("NEISO", "ĐẲNG CỰ ĐÔNG BẮC", "", c => Preset(c, "DB"));
        Reg("NWISO", "ĐẲNG CỰ TÂY BẮC", "", c => Preset(c, "TB"));
    }

    /// <summary>
    /// English and Vietnamese keys share each entry. The vectors are not normalised; the isometric
    /// ones have length √3. An unknown key returns null, and Preset treats that as a silent no-op.
    /// </summary>
    private static double[] PresetDir(string k)
    {
        switch (k)
        {
            case "TREN": case "TOP": return new[] { 0, 0, 1.0 };
            case "DUOI": case "BOTTOM": return new[] { 0, 0, -1.0 };
            case "TRUOC": case "FRONT": return new[] { 0, -1.0, 0 };
            case "BACK": case "SAU": return new[] { 0, 1.0, 0 };
            case "TRAI": case "LEFT": return new[] { -1.0, 0, 0 };
            case "PHAI": case "RIGHT": return new[] { 1.0, 0, 0 };
            case "SWISO": case "TN": return new[] { -1.0, -1.0, 1.0 };
            case "SEISO": case "DN": return new[] { 1.0, -1.0, 1.0 };
            case "NEISO": case "DB": return new[] { 1.0, 1.0, 1.0 };
            case "NWISO": case "TB": return new[] { -1.0, 1.0, 1.0 };
        }
        return null;
    }

    /// <summary>
    /// An unknown key is returned unchanged, so a message always has some name to show.
    /// </summary>
    private static string PresetName(string k)
    {
        switch (k)
        {
            case "TREN": case "TOP": return "nhìn từ trên";
            case "DUOI": case "BOTTOM": return "nhìn từ dưới";
            case "TRUOC": case "FRONT": return "nhìn từ trước";
            case "BACK": case "SAU": return "nhìn từ sau";
            case "TRAI": case "LEFT": return "nhìn từ trái";
            case "PHAI": case "RIGHT": return "nhìn từ phải";
            case "SWISO": case "TN": return "đẳng cự Tây Nam";
            case "SEISO": case "DN": return "đẳng cự Đông Nam";
            case "NEISO": case "DB": return "đẳng cự Đông Bắc";
            case "NWISO": case "TB": return "đẳng cự Tây Bắc";
        }
        return k;
    }

    /// <summary>
    /// Common gateway to the 3D window. With no hook it notes that 3D needs the Windows window.
    /// Otherwise the hook returns null on success or an error string, which is shown. Callers print
    /// their success note only when this returns true.
    /// </summary>
    private static bool View3D(ScriptCtx c, string op, params double[] a)
    {
        if (View3DHook == null) { c.Note("Xem 3D chỉ có trên cửa sổ Lorlefen (bản Windows)"); return false; }
        var err = View3DHook(op, a);
        if (err != null) { c.Note(err); return false; }
        return true;
    }

    private static IEnumerable<Ask> Preset(ScriptCtx c, string k)
    {
        // An unknown key ends the command without any message.
        var d = PresetDir(k);
        if (d == null) yield break;
        if (View3D(c, "DIR", d))
            c.Note("Xem 3D: " + PresetName(k) + " — PLAN để về mặt bằng");
    }

    private static IEnumerable<Ask> View3DCmd(ScriptCtx c)
    {
        yield return c.Key("hướng nhìn [TREN / DUOI / TRUOC / SAU / TRAI / PHAI"
            + " / TN = đẳng cự Tây Nam / DN / DB / TB]",
            "TREN DUOI TRUOC SAU TRAI PHAI TN DN DB TB TOP BOTTOM FRONT BACK LEFT RIGHT SWISO SEISO NEISO NWISO",
            "TN");
        // An empty or non-key reply ends the command. Otherwise the key is uppercased and Preset's
        // prompts, if any, are forwarded to the caller.
        if (c.R.None || c.R.Key == null) yield break;
        foreach (var r in Preset(c, c.R.Key.ToUpperInvariant())) yield return r;
    }

    /// <summary>
    /// Parses "x,y,z" with the invariant culture, so decimals must use a dot. Exactly three parts
    /// are required: "-1, -1, 1" gives X=-1, Y=-1, Num=1, "1,2" gives null, and "0,0,0" is rejected
    /// because a zero vector has no direction. z travels in Num, with Key set to "VEC".
    /// </summary>
    private static Reply Vec3(string t)
    {
        var p = t.Split(',');
        double x, y, z;
        if (p.Length != 3
            || !double.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out x)
            || !double.TryParse(p[1].Trim(), System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out y)
            || !double.TryParse(p[2].Trim(), System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out z))
            return null;
        if (Math.Abs(x) + Math.Abs(y) + Math.Abs(z) < 1e-12) return null;
        return new Reply { Key = "VEC", X = x, Y = y, Num = z };
    }

    // VPOINT: diem nhin x,y,z; "R" = theo hai goc. 0,0,1 = mat bang.
    private static IEnumerable<Ask> VPointCmd(ScriptCtx c)
    {
        // When the host supplies View3DState, the current direction becomes the default. Otherwise
        // 0,0,1, the plan view, is the default.
        var cur = View3DState != null ? View3DState() : null;
        var def = cur != null ? F(cur[0]) + "," + F(cur[1]) + "," + F(cur[2]) : "0,0,1";
        yield return c.Text("điểm nhìn x,y,z (vd. -1,-1,1 = đẳng cự Tây Nam; 0,0,1 = mặt bằng)"
            + " hoặc [R = theo hai góc]", def, false);
        if (c.R.None || c.R.Text == null) yield break;
        var val = c.R.Text.Trim();
        // Vec3 is tried up front, but "R" and "ROTATE" are checked first and never parse as a
        // vector anyway.
        var v3 = Vec3(val);
        double px, py, pz;
        if (string.Equals(val, "R", StringComparison.OrdinalIgnoreCase)
            || string.Equals(val, "ROTATE", StringComparison.OrdinalIgnoreCase))
        {
            // Turns the current direction into azimuth (atan2 of y, x) and elevation (asin of z,
            // clamped to [-1, 1] so Asin stays defined). For a current direction of 0,-1,0 this
            // gives -90° and 0°. With no current state it falls back to 270° and 90°.
            var ang0 = cur != null ? Math.Atan2(cur[1], cur[0]) * 180.0 / Math.PI : 270.0;
            var el0 = cur != null ? Math.Asin(Math.Max(-1.0, Math.Min(1.0, cur[2]))) * 180.0 / Math.PI : 90.0;
            yield return c.Number("góc trong mặt XY tính từ trục X (độ)",
                Math.Round(ang0, 4), null, false, false);
            // Only a numeric reply goes on. A keyword or empty reply ends the command.
            if (c.R.None || c.R.Key != null) yield break;
            var azz = c.R.Num * Math.PI / 180.0;
            yield return c.Number("góc so với mặt XY (độ)", Math.Round(el0, 4), null, false, false);
            if (c.R.None || c.R.Key != null) yield break;
            // The elevation is clamped to ±90°. Azimuth 225° with elevation 35.26° gives hc ≈
            // 0.8165 and a direction of about -0.577,-0.577,0.577, the unit south-west isometric
            // direction.
            var elz = Math.Max(-90.0, Math.Min(90.0, c.R.Num)) * Math.PI / 180.0;
            var hc = Math.Cos(elz);
            px = hc * Math.Cos(azz); py = hc * Math.Sin(azz); pz = Math.Sin(elz);
        }
        else if (v3 != null) { px = v3.X; py = v3.Y; pz = v3.Num; }
        else { c.Note("Gõ ba số x,y,z cách nhau dấu phẩy"); yield break; }
        // A direction pointing straight up (x and y near zero, z positive) becomes the PLAN verb
        // rather than DIR. Straight down (0,0,-1) still goes to DIR.
        if (Math.Abs(px) < 1e-12 && Math.Abs(py) < 1e-12 && pz > 0)
        {
            View3D(c, "PLAN"); c.Note("Điểm nhìn 0,0,1 = mặt bằng"); yield break;
        }
        if (View3D(c, "DIR", px, py, pz))
            c.Note("Xem 3D theo điểm nhìn " + F(px) + "," + F(py) + "," + F(pz)
                + " — kéo chuột trái để xoay, PLAN để về mặt bằng");
    }

    // 3DORBIT/3DFORBIT: kéo chuột trái để xoay, PLAN để về mặt bằng.
    private static IEnumerable<Ask> OrbitCmd(ScriptCtx c)
    {
        // The hook does the work. This command only prints the mouse help when the hook accepts
        // ORBIT.
        if (View3D(c, "ORBIT"))
            c.Note("Kéo chuột trái để xoay quanh giữa khung, chuột giữa trượt,"
                + " lăn phóng to / thu nhỏ; chuột phải = hướng nhìn / kiểu hiển thị;"
                + " PLAN để về mặt bằng");
        yield break;
    }

    // VSCURRENT: khung day / khuat / to bong /
    // to bong co canh / mau dong nhat / thuc te.
    private static IEnumerable<Ask> VsCurrentCmd(ScriptCtx c)
    {
        // G and X are accepted though the prompt does not list them. E, and any key not matched
        // below, selects ShadedEdges.
        yield return c.Key("kiểu hiển thị [2 = khung dây 2D / W = khung dây / H = khuất /"
            + " S = tô bóng / E = tô bóng có cạnh / C = màu đồng nhất / R = thực tế]",
            "2 W H S R C E G X", "E");
        if (c.R.None || c.R.Key == null) yield break;
        VisualStyle3D st;
        string nm;
        switch (c.R.Key.ToUpperInvariant())
        {
            case "2": case "W": case "X": st = VisualStyle3D.Wire; nm = "khung dây"; break;
            case "H": st = VisualStyle3D.Hidden; nm = "khuất"; break;
            case "G": case "S": st = VisualStyle3D.Shaded; nm = "tô bóng"; break;
            case "C": st = VisualStyle3D.Consistent; nm = "màu đồng nhất"; break;
            case "R": st = VisualStyle3D.Realistic; nm = "thực tế"; break;
            default: st = VisualStyle3D.ShadedEdges; nm = "tô bóng có cạnh"; break;
        }
        // The style travels as its enum integer cast to double, because hook arguments are
        // doubles.
        if (View3D(c, "STYLE", (double)(int)st))
            c.Note("Kiểu hiển thị: " + nm);
    }

    // ---------- mat bang cat, hien thi theo loai, chu giai ----------
    private static void RegView5()
    {
        // Each Reg call gives the command name, a title, a space-separated list of further names
        // and the handler, as in RegView3D.
        Reg("MBCAT", "MẶT BẰNG CẮT TỪ 3D", "MBCAT PLANCUT3D VIEWRANGE", PlanCutCmd);
        Reg("VG", "HIỂN THỊ THEO LOẠI (V/G)", "VG VISGRAPHICS VV", VgDialogCmd);
        Reg("-VG", "HIỂN THỊ THEO LOẠI (DÒNG LỆNH)", "-VG -VISGRAPHICS", VgCmd);
        Reg("MAUKN", "MẪU KHUNG NHÌN", "MAUKN VIEWTEMPLATE", ViewTemplateCmd);
        Reg("CHUGIAI", "CHÚ GIẢI", "CHUGIAI LEGEND", LegendCmd);
        Reg("THANHPHANCG", "THÀNH PHẦN CHÚ GIẢI", "THANHPHANCG CGTP LEGENDCOMPONENT", LegendCompCmd);
        Reg("GHICHUKN", "GHI CHÚ MÃ (KEYNOTE)", "GHICHUKN KEYNOTE KN", KeynoteCmd);
        Reg("BANGKN", "BẢNG GHI CHÚ MÃ", "BANGKN KEYNOTELEGEND", KeynoteTableCmd);
        Reg("THE", "NHÃN THEO THAM SỐ", "THE TAG TG", TagCmd);
        Reg("CAODIEM", "CAO ĐỘ ĐIỂM", "CAODIEM SPOTELEVATION", AnnoSpotZ);
    }

    /// <summary>
    /// Annotation height is 2.5 times the drawing scale: a scale of 100 gives 250.
    /// </summary>
    private static double AnnoH(CadDocument doc)
    {
        return 2.5 * KtDims.Scale(doc);
    }

    // ---------- mặt bằng cắt đặt riêng theo cao độ ----------

    // MBCAT = PLANCUT3D: mat bang cat theo cao mat cat va sau nhin cua
    // mot tang; R ve lai moi hinh da dat.
    private static IEnumerable<Ask> PlanCutCmd(ScriptCtx c)
    {
        var titles = KtPlan3D.Titles(c.Doc);
        var levels = KtArch2.Levels(c.Doc);
        // With no storey that has a plan area there is nothing to cut, so the command ends before
        // its first prompt.
        if (levels.Count == 0) { c.Note("Bản vẽ chưa có tầng có vùng mặt bằng (TANG)."); yield break; }
        yield return c.Key("MẶT BẰNG CẮT TỪ 3D (" + titles.Count + " hình) [N hình mới / R vẽ lại mọi hình] <N>",
            "N R", "N");
        if (c.R.Is("R"))
        {
            // vẽ lại mọi hình với tham số đã lưu
            var names = new List<string>();
            // Redraw re-places every saved plan whose title yields a spec. Titles with no spec are
            // skipped, and each Place result string is collected for the report.
            foreach (var t in titles)
            {
                var sp = KtPlan3D.SpecOf(t);
                if (sp != null) names.Add(KtPlan3D.Place(c.Ed, sp));
            }
            c.Note("Vẽ lại " + names.Count + " mặt bằng cắt: " + string.Join("; ", names));
            yield break;
        }
        // The default storey is the second level when there is more than one, otherwise the first.
        var dst = levels.Count > 1 ? levels[1].Name : levels[0].Name;
        yield return c.Text("tầng <" + dst + ">", dst, true);
        // Storey names are matched trimmed and case-insensitively in the current culture.
        var up = levels.FirstOrDefault(t2
            => string.Equals(t2.Name, (c.R.Text ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase));
        if (up == null) { c.Note("Không có tầng \"" + c.R.Text + "\"."); yield break; }
        yield return c.Number("cao MẶT PHẲNG CẮT trên sàn tầng (mm)", c.Mem("cut", 1200), null, false, false);
        // An empty reply keeps the remembered cut height (1200 mm the first time). The value is
        // stored before the depth prompt, so the depth default of cut + 100 follows it: a 1500 mm
        // cut gives 1600 mm.
        var cut = c.R.None ? c.Mem("cut", 1200) : c.R.Num;
        c.SetMem("cut", cut);
        yield return c.Number("SÂU NHÌN dưới mặt cắt (mm — tới sàn: = cao cắt)", c.Mem("depth", cut + 100), null, false, false);
        // An empty reply here uses the remembered depth shown as the prompt default, cut + 100 the
        // first time.
        var depth = c.R.None ? c.Mem("depth", cut + 100) : c.R.Num;
        c.SetMem("depth", depth);
        yield return c.Point("điểm đặt (góc trái dưới vùng tầng " + up.Name + ")");
        if (c.R.None) yield break;
        // The spec gets an 8-character id from a new Guid and stores the picked point relative to
        // the storey's lower-left corner. For example, X0 = 10000 with a pick at X = 25000 gives
        // Dx = 15000.
        var sp2 = new KtPlan3D.Spec { Id = Guid.NewGuid().ToString("N").Substring(0, 8),
            Storey = up.Name, Cut = cut, Depth = depth, Dx = c.R.X - up.X0, Dy = c.R.Y - up.Y0 };
        c.Note("MBCAT: " + KtPlan3D.Place(c.Ed, sp2));
    }

    // ---------- hiển thị theo loại cho khung nhìn 2D (VISGRAPHICS) ----------
    private static IEnumerable<Ask> VgDialogCmd(ScriptCtx c)
    {
        // hop thoai VG; khong co hop thoai thi hoi tren dong lenh
        if (VgDialogHook == null) { foreach (var a in VgCmd(c)) yield return a; yield break; }
        // Targets are chosen in order: preselected Layout viewports, then the current viewport if
        // the host provides one, then the model.
        List<Viewport> vps = null;
        var pre = c.Ed.Selection.OfType<Viewport>().ToList();
        if (pre != null && pre.Count > 0) vps = pre;
        else
        {
            // khung nhin hien hanh
            var cur = c.C.ViewportNow != null ? c.C.ViewportNow() : null;
            if (cur != null) vps = new List<Viewport> { cur };
        }
        // A viewport without its own state falls back to the document's model state. With several
        // viewports, only the first one's state is shown and later applied to all of them.
        var st0 = vps == null ? KtModelVis.View(c.Doc) : (KtModelVis.ViewOf(vps[0]) ?? KtModelVis.View(c.Doc));
        var titleA = vps != null ? (vps.Count == 1 ? "khung nhìn Layout" : vps.Count + " khung nhìn Layout") : "Mô hình";
        var st = VgDialogHook(titleA, st0.Clone());
        // The dialog hook returns the VgAskLine object to ask for the command-line version, and
        // null when cancelled.
        if (ReferenceEquals(st, VgAskLine)) { foreach (var a in VgCmd(c)) yield return a; yield break; }
        if (st == null) yield break;
        // Compares the states line by line, so an unchanged dialog writes nothing.
        if (string.Join("\n", st.Lines()) == string.Join("\n", st0.Lines()))
        { c.Note("V/G: không đổi gì."); yield break; }
        if (vps != null) KtModelVis.SetViewportView(c.Ed, vps, st, "V/G khung nhìn Layout");
        else KtModelVis.SetView(c.Ed, st, "V/G Mô hình");
        // A category counts as overridden only when its value is non-empty. Detail -1 means no
        // detail level is set.
        var nO = st.Vg.Count(kv => !string.IsNullOrEmpty(kv.Value));
        c.Note("V/G " + titleA + ": " + (nO == 0
            ? "không ghi đè loại nào"
            : nO + " loại ghi đè (" + string.Join("; ",
                st.Vg.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => VgName(kv.Key) + " " + DescribeVg(kv.Value))) + ")")
            + ", mức chi tiết " + (st.Detail < 0 ? "không đặt" : View2D.DetailNames[st.Detail]) + ".");
    }

    private static string VgName(string code)
    {
        // Codes and names are parallel arrays. A code not found is returned unchanged.
        var k = Array.IndexOf(KtModelVis.VgCodes, code);
        return k < 0 ? code : KtModelVis.VgNames[k];
    }

    private static IEnumerable<Ask> VgCmd(ScriptCtx c)
    {
        List<Viewport> vps = null;
        yield return c.Key("HIỂN THỊ THEO LOẠI cho [M Mô hình / K khung nhìn Layout / ? danh sách] <M>",
            "M K ?", "M");
        if (c.R.Is("?"))
        {
            // The list always shows the document's model overrides, even when Layout viewports
            // exist.
            var st0 = KtModelVis.View(c.Doc);
            c.Report("Hiển thị theo loại (V/G)", string.Join("\n",
                KtModelVis.VgCodes.Select((k, i) =>
                    k + " — " + KtModelVis.VgNames[i]
                        + (st0.Vg.TryGetValue(k, out var vv) ? ": " + vv : ""))));
            yield break;
        }
        if (c.R.Is("K"))
        {
            yield return c.Select("chọn khung nhìn Layout rồi Enter");
            if (c.R.None || c.R.Sel == null) yield break;
            vps = c.R.Sel.OfType<Viewport>().ToList();
            if (vps.Count == 0) { c.Note("Không có khung nhìn Layout nào trong tập chọn."); yield break; }
        }
        var st = vps == null ? KtModelVis.View(c.Doc) : (KtModelVis.ViewOf(vps[0]) ?? KtModelVis.View(c.Doc));
        yield return c.Text("loại (" + string.Join(", ", KtModelVis.VgCodes)
            + ") hoặc CHITIET = mức chi tiết của khung nhìn", "TUONG", true);
        // The category is uppercased and trimmed. The detail keywords are checked before the
        // category lookup, so they never reach the "no such category" note.
        var cat = (c.R.Text ?? "").Trim().ToUpperInvariant();
        var ci = Array.IndexOf(KtModelVis.VgCodes, cat);
        if (cat == "CHITIET" || cat == "MUCCHITIET" || cat == "DETAIL")
        {
            // Detail 0, 1, 2 maps to the letters T, B, C for the default, and an unset detail
            // shows X. For example, Detail 2 gives "C".
            var dft = st.Detail < 0 ? "X" : "TBC".Substring(st.Detail, 1);
            yield return c.Key("mức chi tiết [T thô (tường chỉ viền) / B trung bình (không lớp vữa) /"
                + " C chi tiết / X không đặt] <" + dft + ">", "T B C X", dft);
            // Any reply other than T, B or C, including X, clears the detail to -1.
            st.Detail = c.R.Is("T") ? 0 : c.R.Is("B") ? 1 : c.R.Is("C") ? 2 : -1;
            if (vps != null) KtModelVis.SetViewportView(c.Ed, vps, st, "Mức chi tiết khung nhìn Layout");
            else KtModelVis.SetView(c.Ed, st, "Mức chi tiết khung nhìn");
            c.Note("Mức chi tiết: " + (st.Detail < 0 ? "không đặt" : View2D.DetailNames[st.Detail])
                + (vps != null ? " (" + vps.Count + " khung nhìn Layout)" : " (Mô hình)") + ".");
            yield break;
        }
        if (ci < 0) { c.Note("Không có loại \"" + c.R.Text + "\"."); yield break; }
        yield return c.Key(KtModelVis.VgNames[ci] + " [A ẩn / N nửa tông / M màu / W bề dày nét / H hiện"
            + " bình thường (bỏ ghi đè)] <A>", "A N M W H", "A");
        // An override value is one of: null (H, which removes the entry), "M" plus an ACI number,
        // a comma list carrying "W" plus a width in hundredths of a mm, or a plain key letter such
        // as A or N.
        string v;
        if (c.R.Is("H")) v = null;
        else if (c.R.Is("M"))
        {
            yield return c.Number("màu (số ACI 1–255)", 1, null, false, false);
            // An empty reply takes colour 1. Replies are rounded, so 7.4 gives "M7", while 0 or
            // 256 stop with a range note.
            var k2 = (int)Math.Round(c.R.None ? 1 : c.R.Num);
            if (k2 < 1 || k2 > 255) { c.Note("Màu ACI 1–255."); yield break; }
            v = "M" + k2.ToString(CultureInfo.InvariantCulture);
        }
        else if (c.R.Is("W"))
        {
            yield return c.Number("bề dày nét (mm, 0,05–2,11)", 0.50, null, false, false);
            var w = c.R.None ? 0.50 : c.R.Num;
            // Written as negated comparisons so that NaN also fails and is rejected.
            if (!(w >= 0.05) || !(w <= 2.11)) { c.Note("Bề dày 0,05–2,11 mm."); yield break; }
            string cur;
            st.Vg.TryGetValue(cat, out cur);
            // Only the width branch merges with the existing value. It keeps the other comma
            // parts, drops any old W part and appends the new width: "M7" with 0.35 mm becomes
            // "M7,W35". M, A and N replace the whole value.
            var parts = (cur ?? "").Split(',').Where(t => t.Length > 0 && !t.StartsWith("W")).ToList();
            parts.Add("W" + Math.Round(w * 100).ToString("0", CultureInfo.InvariantCulture));
            v = string.Join(",", parts);
        }
        else v = c.R.Key ?? "A";
        // Removing the entry, rather than storing null, is what restores normal display for the
        // category.
        if (v == null) st.Vg.Remove(cat);
        else st.Vg[cat] = v;
        if (vps != null) KtModelVis.SetViewportView(c.Ed, vps, st, "V/G khung nhìn Layout");
        else KtModelVis.SetView(c.Ed, st, "V/G " + KtModelVis.VgNames[ci]);
        c.Note(KtModelVis.VgNames[ci] + ": " + (v == null ? "hiện bình thường" : DescribeVg(v))
            + (vps != null ? " (" + vps.Count + " khung nhìn Layout)" : " (Mô hình)") + ".");
    }
}
