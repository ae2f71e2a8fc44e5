/*
 * Interactive commands for named UCS management, the UCS icon and the PLAN view. Each command is
 * an iterator that yields an Ask prompt and then reads the reply from c.R, so the caller must fill
 * the reply before resuming it. Every change goes through c.Ed.RunFn as a pair of do and undo
 * closures, which capture the prior state in locals taken before the call. UcsNamed restores,
 * saves, deletes or lists table entries. UcsIconSet and UcsIconCmd adjust two mode bits, and
 * PlanCmd twists either the current paper viewport or the active model viewport so that the UCS X
 * axis appears horizontal.
 */
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// With listFirst set, the names and the current UCS are shown first and R becomes the default
    /// reply; otherwise the default is the listing option.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Ask> UcsNamed(ScriptCtx c, bool listFirst)
    {
        var doc = c.Doc; bool paper = c.Ed.InPaper;
        // The name list is rebuilt on each call, sorted case-insensitively, so every prompt shows
        // the table as it is at that moment.
        System.Func<string> list = () => { var ns = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(doc.UCSs, (UCS u) => u.Name), n => n, System.StringComparer.OrdinalIgnoreCase)); return ns.Count == 0 ? "(chưa có UCS có tên)" : string.Join(", ", ns); };
        if (listFirst) c.Note("UCS có tên: " + list() + "   — hiện hành: " + UcsOps.Describe(UcsOps.Read(doc, paper), UcsOps.Name(doc, paper)));
        yield return c.Key("UCS có tên [R khôi phục / S lưu / D xóa / ? liệt kê]", "R S D ?", listFirst ? "R" : "?");
        var r = c.R;
        if (r.None) yield break;
        // A reply with no key falls through to the listing branch.
        string k = r.Key ?? "?";
        if (k == "?")
        {
            var b = new System.Text.StringBuilder();
            b.AppendLine("UCS hiện hành: " + UcsOps.Describe(UcsOps.Read(doc, paper), UcsOps.Name(doc, paper)));
            foreach (var u in System.Linq.Enumerable.OrderBy(doc.UCSs, x => x.Name, System.StringComparer.OrdinalIgnoreCase))
            {
                var f = UcsOps.Named(doc, u.Name);
                // A null from Named marks an entry that cannot be used as a planar frame, so it is
                // listed with a note instead of a description.
                b.AppendLine(u.Name + ": " + (f != null ? UcsOps.Describe(f.Value) : "UCS nghiêng 3D — Lorlefen không dùng được"));
            }
            if (System.Linq.Enumerable.Count(doc.UCSs) == 0) b.AppendLine("(chưa có UCS có tên)");
            c.Report("UCS có tên", b.ToString()); c.Note("UCS có tên: " + list()); yield break;
        }

        yield return c.Text(k == "R" ? "tên UCS cần khôi phục (" + list() + ")" : k == "S" ? "tên lưu UCS hiện hành" : "tên UCS cần xóa (" + list() + ")");
        var nr = c.R;
        string name = (nr.Text ?? "").Trim();
        // A cancelled prompt or a blank name ends the command with no message.
        if (nr.None || name.Length == 0) yield break;

        if (k == "R")
        {
            var f = UcsOps.Named(doc, name);
            if (f == null)
            {
                // The table holds the name, but Named returned null, so the entry exists but is
                // tilted into 3D.
                c.Note(doc.UCSs.Contains(name) ? $"UCS \"{name}\" nghiêng ra 3D — Lorlefen chỉ dùng UCS phẳng" : $"Không có UCS \"{name}\"");
                yield break;
            }
            // The spelling stored in the table, matched case-insensitively, is used for the undo
            // label and the current name.
            string real = System.Linq.Enumerable.First(doc.UCSs, u => System.StringComparer.OrdinalIgnoreCase.Equals(u.Name, name)).Name;
            UcsSet(c, f.Value, "Khôi phục UCS " + real, real, true);
            yield break;
        }
        if (k == "S")
        {
            // The name is rejected if it contains any of these characters.
            const string bad = "<>/\\\":;?*|,=`"; int bi = name.IndexOfAny(bad.ToCharArray());
            if (bi >= 0) { c.Note("Tên UCS có ký tự không hợp lệ"); yield break; }
            // The current frame, any previous frame under this name, and the previous current name
            // are captured before RunFn so that undo can restore them.
            var cur = UcsOps.Read(doc, paper);
            var old = UcsOps.Named(doc, name);
            bool had = doc.UCSs.Contains(name); string oldName = UcsOps.Name(doc, paper);
            // Undo removes the entry if it was new, rewrites the old frame if it existed and was
            // planar, and restores the old current name; the empty entity list means no entities
            // are touched.
            c.Ed.RunFn("Lưu UCS " + name, () => { UcsOps.SaveNamed(doc, name, cur); UcsOps.SetName(doc, paper, name); },
                () => { if (!had) { try { doc.UCSs.Remove(name); } catch { } } else if (old != null) UcsOps.SaveNamed(doc, name, old.Value); UcsOps.SetName(doc, paper, oldName); }, new System.Collections.Generic.List<Entity>());
            c.Note($"Đã lưu UCS \"{name}\": {UcsOps.Describe(cur)}");
            yield break;
        }
        if (k == "D")
        {
            if (!doc.UCSs.Contains(name)) { c.Note($"Không có UCS \"{name}\""); yield break; }
            var ent = System.Linq.Enumerable.First(doc.UCSs, u => System.StringComparer.OrdinalIgnoreCase.Equals(u.Name, name));
            // The origin and axes are kept so that undo can rebuild the deleted entry.
            var o = ent.Origin; var x = ent.XAxis; var y = ent.YAxis;
            string real = ent.Name; string curName = UcsOps.Name(doc, paper);
            c.Ed.RunFn("Xóa UCS " + real, () =>
            {
                // The active viewport's reference to this entry is cleared before the entry is
                // removed from the table.
                var vpA = UcsOps.Active(doc); if (vpA != null && vpA.NamedUcs == ent) vpA.NamedUcs = null;
                try { doc.UCSs.Remove(real); } catch { }
                // The current UCS name is cleared only when the deleted entry was the current one.
                if (System.StringComparer.OrdinalIgnoreCase.Equals(curName, real)) UcsOps.SetName(doc, paper, "");
            }, () =>
            {
                // Undo recreates the entry from the captured values and reassigns ent, so a later
                // redo detaches the new object.
                if (!doc.UCSs.Contains(real)) { var u2 = new UCS(real) { Origin = o, XAxis = x, YAxis = y }; doc.UCSs.Add(u2); ent = u2; }
                UcsOps.SetName(doc, paper, curName);
            }, new System.Collections.Generic.List<Entity>());
            c.Note($"Đã xóa UCS \"{real}\"");
            yield break;
        }
    }

    // UCSICON bit: 1 bat, 2 tai goc UCS (khi goc nam trong khung nhin), (khong bit) goc duoi trai
    internal static void UcsIconSet(ScriptCtx c, int mode)
    {
        // Only the low two bits of mode are kept, so mode 3 means on and drawn at the UCS origin.
        var vp = UcsOps.Active(c.Doc);
        if (vp == null) { c.Note("Bản vẽ không có khung nhìn *Active"); return; }
        var old = vp.UcsIconDisplay;
        var nv = (UscIconType)((short)(mode & 3));
        // When the value is unchanged, no undo step is recorded.
        if (old == nv) return;
        c.Ed.RunFn("UCSICON", () => vp.UcsIconDisplay = nv, () => vp.UcsIconDisplay = old, new System.Collections.Generic.List<Entity>());
    }

    static System.Collections.Generic.IEnumerable<Ask> UcsIconCmd(ScriptCtx c)
    {
        int cur = c.C.UcsIconMode;
        string label = ((cur & 1) != 0 ? "bật" : "tắt") + ", " + ((cur & 2) != 0 ? "tại gốc UCS" : "góc dưới trái");
        yield return c.Key("biểu tượng UCS (đang " + label + ") [ON bật / OFF tắt / N góc dưới trái / OR tại gốc]", "ON OFF N OR", (cur & 1) != 0 ? "ON" : "OFF");
        var r = c.R;
        if (r.None) yield break;
        // Each option changes one bit of the current mode: with cur=1, OR gives 3 and OFF gives 0;
        // an unknown key leaves the mode unchanged.
        int m = cur;
        switch (r.Key)
        {
            case "ON": m |= 1; break;
            case "OFF": m &= ~1; break;
            case "N": m &= ~2; break;
            case "OR": m |= 2; break;
        }
        UcsIconSet(c, m);
        c.Note("Biểu tượng UCS: " + ((m & 1) != 0 ? "bật" : "tắt") + ", " + ((m & 2) != 0 ? "tại gốc UCS (khi gốc nằm trong khung nhìn)" : "góc dưới trái"));
    }

    static System.Collections.Generic.IEnumerable<Ask> PlanCmd(ScriptCtx c)
    {
        if (c.Ed.BlockEdit != null) { c.Note("Đang sửa block"); yield break; }
        // A non-null result means a paper-space viewport is currently entered, and that viewport
        // is twisted instead of the model view.
        var vpL = c.C.ViewportNow != null ? c.C.ViewportNow() : null;
        if (c.Ed.InPaper && vpL == null) { c.Note("PLAN dùng trong Model hoặc trong khung nhìn (MSPACE)"); yield break; }
        yield return c.Key("mặt bằng theo [C UCS hiện hành / U UCS có tên / W thế giới]", "C U W", "C");
        var r = c.R;
        if (r.None) yield break;
        double ucsAng;
        if (r.Key == "W") ucsAng = 0;
        else if (r.Key == "U")
        {
            yield return c.Text("tên UCS");
            var nr = c.R;
            string name = (nr.Text ?? "").Trim();
            if (nr.None || name.Length == 0) yield break;
            var f = UcsOps.Named(c.Doc, name);
            if (f == null) { c.Note("Không có UCS phẳng \"" + name + "\""); yield break; }
            ucsAng = f.Value.Ang;
        }
        else ucsAng = c.C.Ucs.Ang;
        // The twist is the negated UCS angle, normalised, so a UCS at 30° gives a −30° view twist
        // and its X axis appears horizontal.
        double tw = UcsOps.NormAngle(-ucsAng);

        if (vpL != null)
        {
            // The model point at the viewport centre is captured first, so that after twisting,
            // DcsOf puts the same model point back at the centre.
            LayoutOps.VpCenterModel(vpL, out double vcmx, out double vcmy);
            double oTw = vpL.TwistAngle; var oCenter = vpL.ViewCenter;
            c.Ed.RunFn("PLAN", () => { vpL.TwistAngle = tw; vpL.ViewCenter = LayoutOps.DcsOf(vpL, vcmx, vcmy); },
                () => { vpL.TwistAngle = oTw; vpL.ViewCenter = oCenter; }, new System.Collections.Generic.List<Entity> { vpL });
            c.Note("Khung nhìn quay " + F(System.Math.Round(tw * 180.0 / System.Math.PI, 4)) + "° (trục X của UCS nằm ngang)");
            yield break;
        }

        var vp = UcsOps.Active(c.Doc);
        if (vp == null) { c.Note("Bản vẽ không có khung nhìn *Active"); yield break; }
        double oldTw = vp.TwistAngle; var oldCenter = vp.Center; double oldH = vp.ViewHeight;
        var tg = vp.Target; var oldDir = vp.Direction;
        double nH = oldH; var nC = oldCenter;
        // The extents are indexed as xmin, ymin, xmax, ymax; all four corners are rotated about
        // the view target into twisted view coordinates.
        var ex = c.C.ScriptExtents();
        if (ex != null)
        {
            double cs = System.Math.Cos(tw), sn = System.Math.Sin(tw);
            double umin = double.MaxValue, umax = double.MinValue, vmin = double.MaxValue, vmax = double.MinValue;
            foreach (var cn in new[] { new[] { ex[0], ex[1] }, new[] { ex[2], ex[1] }, new[] { ex[2], ex[3] }, new[] { ex[0], ex[3] } })
            {
                double dx = cn[0] - tg.X, dy = cn[1] - tg.Y;
                // This rotates by tw: with tw=π/2, the offset (1,0) becomes u=0, v=1.
                double u = dx * cs - dy * sn, v = dx * sn + dy * cs;
                umin = System.Math.Min(umin, u); umax = System.Math.Max(umax, u); vmin = System.Math.Min(vmin, v); vmax = System.Math.Max(vmax, v);
            }
            nC = new CSMath.XY((umin + umax) / 2, (vmin + vmax) / 2);
            // A 4% margin is added, and the height covers both spans: a u span of 100, a v span of
            // 20 and an aspect ratio of 2 give vw=104 and nH=max(20.8, 52)=52.
            double vw = (umax - umin) * 1.04, asp = vp.AspectRatio > 1e-9 ? vp.AspectRatio : 1.0;
            nH = System.Math.Max((vmax - vmin) * 1.04, vw / asp);
            // The negated test also catches NaN, falling back to the old height.
            if (!(nH > 0)) nH = oldH;
        }
        // The direction is reset to +Z so that the view looks straight down; undo restores the
        // twist, direction, centre and height together.
        c.Ed.RunFn("PLAN", () => { vp.TwistAngle = tw; vp.Direction = CSMath.XYZ.AxisZ; vp.Center = nC; vp.ViewHeight = nH; },
            () => { vp.TwistAngle = oldTw; vp.Direction = oldDir; vp.Center = oldCenter; vp.ViewHeight = oldH; }, new System.Collections.Generic.List<Entity>());
        c.ZoomExtents();
        c.Note(System.Math.Abs(tw) < 1e-12 ? "Mặt bằng theo WCS (khung nhìn không quay)" : "Khung nhìn quay " + F(System.Math.Round(tw * 180.0 / System.Math.PI, 4)) + "° — trục X của UCS nằm ngang (VIEWTWIST)");
    }
}
