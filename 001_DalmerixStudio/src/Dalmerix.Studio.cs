using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;
using System;
using System.Text.Json;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Immutable;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // ───────── Không gian (Model / Paper) ─────────

    // Vẽ / sửa entity Block (Shift+double click vào block ref).
    void ApplyBlockEdit(bool fit)
    {
        var be = Ed.BlockEdit;
        if (be == null) return;
        Ctl.SpaceSwitched();                                                  // huỷ thao tác dở + tắt LightBg/PaperMode
                                                                             // — nếu không, rubber-band của thao tác dở khi scene đổi sẽ bị vẽ cứng ở scene mới
        if (!ReferenceEquals(Ed.Space, be)) Ed.SetSpace(be);            // space đã ở đúng rồi thì không gán lại
        View.Paper = null;
        Ctl.LightBg = false;
        Ctl.PaperMode = false;                                                // entity Block vẽ trong không gian Model nền tối
        // A saved view for this block is stored as three numbers and restored as they are.
        // fit=true or a first visit fits the block instead.
        if (!fit && Cur.Views.TryGetValue(be, out double[]? key))
            View.SetScene(Ed.Cs.Scene, key[0], key[1], key[2]);                        // quay lại phiên trước ⇒ giữ view
        else
            View.SetScene(Ed.Cs.Scene);                                              // lần đầu mở block này ⇒ fit
        RefreshLayoutTabs(); UpdateVpInfo(); RefreshProps(); UpdatePrompt(); ApplyPlan();
        AddHistory($"Sửa block {be.Name} — vẽ / sửa như bình thường; BCLOSE để lưu hoặc bỏ");
    }

    /// <summary>Đặt không gian cho tab hiện tại: null = Mô hình, khác null = tab Layout.
    /// Đang sửa block thì lưu và đóng block trước khi đổi.</summary>
    public void SetLayout(Layout? l)
    {
        // Leaving 3D runs before the null checks whenever a layout is requested.
        if (l != null) Exit3D();
        if (Ed == null || Cur == null) return;
        // Lệnh đang dở thì huỷ trước khi đổi không gian.
        if (!Ctl.IsIdle) Ctl.Escape();
        if (l != null) FlushLinks("Đang vẽ lại hình liên kết trước khi mở Layout…");
        // Maximized-viewport state belongs to the old space and is cleared before switching.
        Cur.VpMax = null;                                                      // đổi space ⇒ thoát chế độ phóng to khung nhìn
        string pre = "";
        try
        {
            if (Ed.BlockEdit != null)
            {
                SaveSpaceView(false);                                          // lưu view Block trước khi đóng
                var blk = Ed.BlockEdit.Name;
                Ed.EndBlockEdit(true);                                         // lưu block rồi đóng
                pre = "Đã lưu block " + blk + " (đóng sửa block khi đổi thẻ) — ";
            }
            else
            {
                SaveSpaceView(false);                                        // lưu view Layout/Model cũ trước khi đổi
            }
            // A layout that no longer exists falls back to Model instead of failing.
            ApplySpace(l != null && LayoutAlive(l) ? l : null, null, false, false);
        }
        catch (Exception ex)
        {
            AddHistory("Không đổi được Layout: " + ex.Message);
            return;
        }                                                                              // lỗi ⇒ giữ nguyên thẻ hiện tại
        AddHistory(pre + (CurLayout == null ? "Mô hình"
            : "Layout " + CurLayout.Name + " (" + LayoutOps.PaperLabel(CurLayout) + ")"
            + " — nháy đúp trong khung nhìn (hoặc gõ MS) để sửa Model qua khung nhìn"));
        UpdatePrompt(); RefreshProps();
    }

    // Vào trong khung nhìn (MSPACE): camera Model khớp khung; quiet = không ghi lịch sử.
    public bool EnterMspace(ACadSharp.Entities.Viewport vp, bool inScript = false, bool quiet = false)
    {
        var p = View.Paper; if (p == null || vp == null || Cur == null) return false;
        // A viewport that is off or has a zero or NaN height cannot give a scale, so entry is
        // refused.
        if (LayoutOps.Off(vp) || !(vp.ViewHeight > 0) || !(vp.Height > 0))
        { AddHistory("Khung nhìn đang tắt (MVIEW → ON)"); return false; }
        // The paper camera must be fitted before its values are copied, or a not-yet-fitted sheet
        // would give zero sizes.
        View.EnsureFit();                                         // khớp trước khi đọc camera giấy
        // Từ script: chỉ chuyển không gian, không huỷ thao tác dòng lệnh dở dang.
        if (!inScript) Ctl.SpaceChanged(); else Ctl.SpaceSwitched();
        // When hopping from one viewport to another while already in MSPACE, View.View holds the
        // Model camera and p.Pv still holds the paper camera from the first entry. Copying it
        // again here would overwrite the paper camera with Model values, so the copy happens only
        // when leaving paper.
        if (!p.Mspace) { p.Pv.Cx = View.View.Cx; p.Pv.Cy = View.View.Cy; p.Pv.K = View.View.K; }
        p.Pv.W = View.View.W; p.Pv.H = View.View.H;
        p.Active = vp;
        Cur.ActiveVp = vp;
        Ed.SetSpace(Doc!.ModelSpace);
        Ctl.PaperMode = false; Ctl.LightBg = true;
        ModelViewFromVp();
        View.SetSceneKeep(Ed.Cs.Scene);
        RefreshLayoutTabs(); UpdateVpInfo(); RefreshProps(); UpdatePrompt();
        if (!quiet) AddHistory("MSPACE — khung nhìn " + LayoutOps.ScaleText(vp) + (LayoutOps.Locked(vp) ? " (đã khóa)" : "") + "; nháy đúp ra ngoài khung hoặc gõ PS để về giấy");
        return true;
    }

    public void EnterPspace(bool inScript = false, bool quiet = false)
    {
        var p = View.Paper; if (p == null || !p.Mspace || Cur == null || CurLayout == null) return;
        if (!inScript) Ctl.SpaceChanged();
        else Ctl.SpaceSwitched();
        p.Active = null;
        Cur.ActiveVp = null;
        // Paper space is never rotated, so viewport twist is dropped when returning to it.
        View.TwistRad = 0;
        View.View.Cx = p.Pv.Cx; View.View.Cy = p.Pv.Cy; View.View.K = p.Pv.K;   // trả lại camera giấy
        Ed.SetSpace(CurLayout.AssociatedBlock);
        Ctl.PaperMode = true;
        View.SetSceneKeep(Ed.Cs.Scene);
        RefreshLayoutTabs(); UpdateVpInfo(); RefreshProps(); UpdatePrompt();
        if (!quiet) AddHistory("PSPACE — không gian giấy");
    }

    void MspaceDefault(bool inScript)
    {
        if (Cur == null || CurLayout == null)
        { AddHistory("MSPACE chỉ dùng trong Layout (đang ở thẻ Mô hình)"); return; }
        if (InMspace) return;
        // With no viewport chosen, MSPACE enters the largest viewport that is switched on.
        var vp = Viewports(CurLayout).Where(v => !LayoutOps.Off(v)).OrderByDescending(v => v.Width * v.Height).FirstOrDefault();
        if (vp == null)
        { AddHistory("Layout chưa có khung nhìn — gõ MV (MVIEW) để tạo"); return; }
        EnterMspace(vp, inScript);
    }

    // khung nhìn hữu dụng của một Layout
    public static IEnumerable<ACadSharp.Entities.Viewport> Viewports(Layout l)
        => l.AssociatedBlock.Entities.OfType<ACadSharp.Entities.Viewport>().Where(v => v.Id > 1);
    static ACadSharp.Entities.Viewport? ViewportAt(Layout l, double x, double y)
    {
        double best = 0; ACadSharp.Entities.Viewport? bv = null;
        foreach (var v in Viewports(l))
        {
            if (LayoutOps.Off(v)) continue;
            if (Math.Abs(x - v.Center.X) > v.Width / 2 || Math.Abs(y - v.Center.Y) > v.Height / 2) continue;
            double a = v.Width * v.Height;
            // Of the viewports that contain the point, the smallest wins, so a viewport nested
            // inside a larger one can still be picked.
            if (bv == null || a < best) { best = a; bv = v; }
        }
        return bv;
    }

    // Khung nhìn đang được nhắm tới (tỉ lệ/khóa): không gian giấy — khung nhìn duy nhất đang chọn;
    // trong MS-space thì chính là khung đang mở.
    ACadSharp.Entities.Viewport? CurrentViewport()
    {
        if (Cur == null || CurLayout == null || Ed == null) return null;
        if (InMspace) return ActiveVp;
        var sel = Ed.Selection.OfType<ACadSharp.Entities.Viewport>().ToList();
        // A viewport is the target only when it is the sole selected object. Any mixed selection
        // gives null.
        return sel.Count == 1 && Ed.Selection.Count == 1 ? sel[0] : null;
    }
    void ModelViewFromVp()
    {
        var p = View.Paper; var vp = p?.Active;
        if (vp == null)
        {
            // không có khung active ⇒ bỏ xoay
            View.TwistRad = 0;
            return;
        }
        var pv = p!.Pv; var mv = View.View;
        // Paper units per Model unit. For example, a viewport 100 high showing ViewHeight 5000
        // gives s = 0.02, which is 1:50.
        double s = vp.Height / vp.ViewHeight;                                 // tỉ lệ giấy / Model
        LayoutOps.VpCenterModel(vp, out double mcx, out double mcy);
        // Model pixels per unit equal paper pixels per unit times s. For example, pv.K = 2 and s =
        // 0.02 give mv.K = 0.04, so the Model drawing appears at the viewport's scale on the
        // sheet.
        mv.K = pv.K * s;
        if (pv.W > 0) { mv.W = pv.W; mv.H = pv.H; }
        double sx = pv.Sx(vp.Center.X), sy = pv.Sy(vp.Center.Y);
        // Choose the Model camera centre so that the viewport's Model centre lands exactly on the
        // viewport's screen position (sx, sy). It need not be the screen centre.
        mv.Cx = mcx - (sx - mv.W / 2) / mv.K;
        // The sign is the opposite of X because screen Y grows downward while world Y grows
        // upward.
        mv.Cy = mcy + (sy - mv.H / 2) / mv.K;
        View.TwistRad = vp.TwistAngle;
        View.TwistPx = sx; View.TwistPy = sy;
    }
    // User đổi view (zoom/pan) trong MSPACE. Khung chưa khóa: lưu ngược vào Vp.ViewCenter/ViewHeight (zoom = đổi tỉ lệ);
    // khung đã khóa: camera giấy đi theo.
    void OnViewChangedVp()
    {
        // Writing ViewHeight/ViewCenter or moving the camera can raise another view-changed event.
        // The flag stops that recursion, and the finally clears it even on the early returns.
        if (vpSyncing || Cur == null || View == null || View.Paper is not { Mspace: true } p) return;
        vpSyncing = true;
        try
        {
            var vp = p.Active!;
            var pv = p.Pv; var mv = View.View;
            if (mv.W > 0) { pv.W = mv.W; pv.H = mv.H; }
            double s = vp.Height / vp.ViewHeight;
            LayoutOps.VpCenterModel(vp, out double mcx, out double mcy);
            if (!LayoutOps.Locked(vp))
            {
                // r is the zoom relative to the paper camera, and the new ViewHeight is vp.Height
                // / r. For example, Height 100, pv.K 2 and mv.K 0.04 give r = 0.02 and nh = 5000.
                // A non-positive or NaN r is ignored.
                double r = mv.K / pv.K; if (!(r > 0)) return;
                double nh = vp.Height / r;
                // The new ViewCenter is the Model point now under the viewport's centre on paper,
                // converted into the viewport's DCS.
                double wx = mv.Wx(pv.Sx(vp.Center.X)), wy = mv.Wy(pv.Sy(vp.Center.Y));
                var nc = LayoutOps.DcsOf(vp, wx, wy);
                // This uses a relative tolerance, so that ordinary redraws and float noise do not
                // mark the drawing as modified.
                if (Math.Abs(nh - vp.ViewHeight) <= 1e-9 * Math.Max(1, nh) && Math.Abs(nc.X - vp.ViewCenter.X) <= 1e-9 * Math.Max(1, Math.Abs(nc.X))
                    && Math.Abs(nc.Y - vp.ViewCenter.Y) <= 1e-9 * Math.Max(1, Math.Abs(nc.Y))) return;   // không đổi ⇒ không đánh dấu dirty
                vp.ViewHeight = nh; vp.ViewCenter = nc;
                Ed!.SetModified(); UpdateVpInfo();
                return;
            }
            // With a locked viewport the scale must stay fixed. The paper camera is moved and
            // zoomed instead, so the viewport keeps showing the same Model area.
            pv.K = mv.K / s;
            pv.Cx = vp.Center.X - (mv.Sx(mcx) - mv.W / 2) / pv.K;
            pv.Cy = vp.Center.Y + (mv.Sy(mcy) - mv.H / 2) / pv.K;
            View.TwistPx = mv.Sx(mcx); View.TwistPy = mv.Sy(mcy);
        }
        finally { vpSyncing = false; }
    }
    // Sau khi đổi tỉ lệ/khóa khung nhìn: cập nhật camera Model và nhãn khung nhìn.
    void AfterVpEdit()
    {
        // Only in MSPACE does the Model camera depend on the viewport's scale, so it is recomputed
        // there alone.
        if (InMspace) { ModelViewFromVp(); View.InvalidateScene(); }
        UpdateVpInfo();
    }

    // Xem toàn bộ: Model có mặt cắt → theo hộp mặt cắt (lề 4%);
    // MS-space khi khung chưa khóa → đổi tỉ lệ khung nhìn cho vừa Model (khung đã khóa thì chỉ báo);
    // giấy → khổ giấy gộp với nội dung nhìn thấy.
    bool FitLayout()
    {
        var pc = View.Plan;
        if (View.Paper == null && pc?.Box is { } b)
        {
            // Margin is 4% of the box size on each side. For example, a box 0..100 becomes
            // -4..104.
            double mw = (b[2] - b[0]) * 0.04, mh = (b[3] - b[1]) * 0.04;
            View.ZoomTo(b[0] - mw, b[1] - mh, b[2] + mw, b[3] + mh);
            return true;
        }
        if (View.Paper is not { } pp || Cur == null || Ed == null) return false;
        if (pp.Mspace)                                                         // camera Model bám khung nhìn — fit ở đây là đổi tỉ lệ khung
        {
            var vp = pp.Active!;
            // The Model extents are read from the Model scene even though the active scene may
            // differ.
            var mcs = Ed.ModelCs.Scene;                                        // fit theo Model, không theo scene màn đang xem
            if (LayoutOps.Locked(vp))
            {
                AddHistory("Khung nhìn đã khóa — mở khóa ở ô tỉ lệ thanh trạng thái"); return true;
            }
            if (mcs == null || !mcs.VisibleExtents(out double mwx0, out double mwy0, out double mwx1, out double mwy1)) return true;
            double mw = mwx1 - mwx0, mh = mwy1 - mwy0;
            // Grow the height so the Model width also fits inside the viewport's aspect ratio,
            // then add 4%. For example, a viewport 200×100 with Model extents 1000×300 gives
            // max(300, 1000·100/200 = 500)·1.04 = 520.
            double nh = Math.Max(mh, mw * vp.Height / Math.Max(1e-9, vp.Width)) * 1.04;   // giữ hình dạng khung
            if (!(nh > 0)) return true;
            var nc = LayoutOps.DcsOf(vp, (mwx0 + mwx1) / 2, (mwy0 + mwy1) / 2);
            Ed.EditProps(new ACadSharp.Entities.Viewport[] { vp }, _ => { vp.ViewHeight = nh; vp.ViewCenter = nc; }, "Xem toàn bộ trong khung nhìn");
            ModelViewFromVp();
            return true;
        }
        double x0 = pp.X0, y0 = pp.Y0, x1 = pp.X1, y1 = pp.Y1;
        var scene = Ed.Cs.Scene;
        if (scene != null && scene.VisibleExtents(out double wx0, out double wy0,
                                                  out double wx1, out double wy1))
        {
            x0 = Math.Min(x0, wx0); y0 = Math.Min(y0, wy0);
            x1 = Math.Max(x1, wx1); y1 = Math.Max(y1, wy1);
        }
        View.ZoomTo(x0, y0, x1, y1);
        return true;
    }

    // Double click trong layout: ở giấy, click vào khung nhìn → vào trong; ở MSPACE, click ngoài khung → về giấy, khung khác → sang khung đó.
    bool LayoutDoubleClick(double sx, double sy)
    {
        if (View.Paper is not { } p || Cur == null) return false;
        // Toạ độ giấy: trong MSPACE dùng camera giấy đã lưu.
        var pv = p.Mspace ? p.Pv : View.View;
        double mx = pv.Wx(sx), my = pv.Wy(sy);
        var vp = ViewportAt(p.Layout, mx, my);
        if (!p.Mspace)
        {
            // A script entity under the cursor takes the double-click first.
            if (Ctl.ScriptEntityAt(mx, my) != null) return false;
            // Once a viewport is hit, the double-click counts as handled even if EnterMspace
            // refused and reported why.
            return vp != null && (EnterMspace(vp) || true);                  // false = lỗi đã báo, nhưng coi là đã nuốt double-click
        }
        if (vp == null) { EnterPspace(); return true; }                       // ra ngoài khung ⇒ về PS
        // A double-click inside the active viewport returns false so the editor handles it
        // normally.
        if (vp != p.Active) { EnterMspace(vp); return true; }                 // MS: sang khung khác
        return false;
    }

    // click đơn trong MS-space để đổi khung nhìn; false = để editor xử lý bình thường.
    bool LayoutClick(double sx, double sy)
    {
        if (View.Paper is not { Mspace: true } p || !Ctl.IsIdle) return false;
        var vp = ViewportAt(p.Layout, p.Pv.Wx(sx), p.Pv.Wy(sy));
        if (vp != null && vp != p.Active) { EnterMspace(vp); return true; }
        return false;
    }

    // Yêu cầu đổi không gian từ editor (lệnh gõ hoặc script).
    void OnSpaceRequest(string what)
    {
        if (Cur == null || Ed == null) return;
        try
        {
            if (what == "PSPACE") EnterPspace(true);
            else if (what == "MSPACE") MspaceDefault(true);
            else if (what == "MODEL") { SaveSpaceView(false); ApplySpace(null, null, false, true); }
            else if (what == "REFRESH") RefreshAfterLayoutOp();
            else if (what == "VPMAX") VpMaximize();
            else if (what == "VPMIN") VpMinimize();
            else if (what == "BEDIT") { SaveSpaceView(true); ApplyBlockEdit(true); }
            else if (what == "BCLOSE") { RestoreSpace(false); RefreshProps(); UpdatePrompt(); }
            else if (what.StartsWith("LAYOUT:", StringComparison.Ordinal))
            {
                // Substring(7) skips the "LAYOUT:" prefix, which is 7 characters long.
                var nl = LayoutOps.ByName(Doc!, what.Substring(7)); SaveSpaceView(false); ApplySpace(nl, null, false, true);
            }
        }
        catch (Exception ex) { AddHistory($"Không đổi được không gian ({what}): {ex.Message}"); }
        UpdatePrompt(); RefreshProps();
    }

    /// <summary>Sau thao tác layout/khung nhìn: dựng lại thông tin giấy, giữ camera giấy;
    /// khung nhìn đang mở bị xoá ⇒ về không gian giấy.</summary>
    void RefreshAfterLayoutOp()
    {
        if (Cur == null || Ed == null || View == null) return;
        // Đang sửa block: không đụng không gian hiện tại.
        if (Ed.BlockEdit != null) { RefreshLayoutTabs(); return; }
        if (CurLayout != null && !LayoutAlive(CurLayout))
        {
            // Layout vừa bị xoá → về Mô hình
            ApplySpace(null, null, false, !Ctl.IsIdle);
            return;
        }
        if (CurLayout != null && View.Paper != null)
        {
            var oldPv = View.Paper;
            var np = PaperInfo.Of(CurLayout, Ed.ModelCs, Ed.SceneOf(CurLayout.AssociatedBlock));
            // The active viewport is kept only if it still belongs to this layout's block.
            // Otherwise it was deleted and MSPACE is lost.
            np.Active = (oldPv.Active != null && ReferenceEquals(oldPv.Active.Owner, CurLayout.AssociatedBlock)) ? oldPv.Active : null;
            // The new PaperInfo starts with its own camera, so the old paper camera is copied
            // across to keep the sheet where it was.
            np.Pv.Cx = oldPv.Pv.Cx; np.Pv.Cy = oldPv.Pv.Cy; np.Pv.K = oldPv.Pv.K; np.Pv.W = oldPv.Pv.W; np.Pv.H = oldPv.Pv.H;
            bool lostMs = oldPv.Active != null && np.Active == null;
            View.Paper = np;
            // The active viewport vanished, so this does the same work as EnterPspace. That cannot
            // be called here because View.Paper has already been replaced.
            if (lostMs)
            {
                Cur.ActiveVp = null;
                View.TwistRad = 0;
                View.View.Cx = oldPv.Pv.Cx; View.View.Cy = oldPv.Pv.Cy; View.View.K = oldPv.Pv.K;   // trả lại camera giấy
                Ed.SetSpace(CurLayout.AssociatedBlock); Ctl.PaperMode = true;
                Ctl.SpaceSwitched();                          // huỷ preview/rubber-band dở khi đổi không gian
                View.SetSceneKeep(Ed.Cs.Scene);
            }
            else if (np.Active != null) ModelViewFromVp();
        }
        RefreshLayoutTabs(); UpdateVpInfo();
    }

    // Nhãn khung nhìn trên thanh trạng thái: tỉ lệ / khóa; bấm để chọn tỉ lệ chuẩn hoặc khóa.
    void UpdateVpInfo()
    {
        UpdateDisciplineBtn();
        if (vpInfo == null) return;
        // The viewport label is hidden in Model and while editing a block.
        if (Cur == null || CurLayout == null || (Ed != null && Ed.BlockEdit != null)) { vpInfo.IsVisible = false; return; }
        var vp = CurrentViewport();
        vpInfo.IsVisible = true;
        if (vp == null)
        {
            vpInfo.Content = Dalmerix.Studio.Lang.T("GIẤY"); ToolTip.SetTip(vpInfo, Dalmerix.Studio.Lang.T("Không gian giấy (PSPACE) — chọn một khung nhìn hoặc nháy đúp vào nó để đặt tỉ lệ"));
            return;
        }
        vpInfo.Content = (InMspace ? Dalmerix.Studio.Lang.T("MÔ HÌNH") + "  " : "") + Dalmerix.Studio.Lang.T("Khung nhìn ") + LayoutOps.ScaleText(vp) + (LayoutOps.Locked(vp) ? " 🔒" : "");
        ToolTip.SetTip(vpInfo, Dalmerix.Studio.Lang.T("Bấm: chọn tỉ lệ chuẩn / khóa khung nhìn"));
    }
    public List<Tuple<string, bool, Action>?> VpMenuItems()
    {
        var items = new List<Tuple<string, bool, Action>?>();
        var vp = CurrentViewport(); if (vp == null) return items;
        double cur = LayoutOps.ScaleN(vp); bool lk = LayoutOps.Locked(vp);
        // A locked viewport offers only the unlock item, since its scale must not change.
        if (!lk)
            foreach (var s in LayoutOps.StdScales)
            { double kk = s; items.Add(Tuple.Create<string, bool, Action>("1:" + s.ToString(System.Globalization.CultureInfo.InvariantCulture), Math.Abs(cur - s) < 1e-6, () => { LayoutOps.SetScale(Ed!, new ACadSharp.Entities.Viewport[] { vp }, kk); AfterVpEdit(); })); }
        // A null entry becomes a separator in ShowVpMenu. It is added only when scale items
        // precede the lock item.
        if (items.Count > 0) items.Add(null);
        items.Add(Tuple.Create<string, bool, Action>(Dalmerix.Studio.Lang.T(lk ? "Mở khóa khung nhìn" : "Khóa khung nhìn (không đổi tỉ lệ khi lăn chuột)"), false, () => { LayoutOps.SetFlag(Ed!, new ACadSharp.Entities.Viewport[] { vp }, ACadSharp.Entities.ViewportStatusFlags.ViewportZoomLocking, !lk, lk ? "Mở khóa khung nhìn" : "Khóa khung nhìn"); AfterVpEdit(); }));
        return items;
    }
    void ShowVpMenu()
    {
        var items = VpMenuItems();
        if (items.Count == 0) { AddHistory("Chọn một khung nhìn (hoặc nháy đúp vào nó) để đặt tỉ lệ"); return; }
        var m = new ContextMenu();
        foreach (var it in items)
        {
            if (it == null) { m.Items.Add(new Separator()); continue; }
            var act = it.Item3;
            var mi = new MenuItem { Header = (it.Item2 ? "● " : "") + it.Item1 };
            // Return focus to the command box so typing resumes there after a menu pick.
            mi.Click += (_, _) => { act(); CmdBox.Focus(); };
            m.Items.Add(mi);
        }
        m.Open(vpInfo);
    }

    // ── Khung xem trước lúc mở bản vẽ lớn ──
    // Ảnh chụp đã lưu (còn khớp file) phủ kín vùng vẽ; không có thì ảnh thu nhỏ lấy từ file,
    // không có nữa thì nền tối với dòng "Đang mở …".
    bool PreviewAllowed(string path)
    {
        // OpenPreviewMinMb is in megabytes, at 1048576 bytes each. For example, a value of 20
        // means files of at least 20971520 bytes. Any I/O failure simply disables the preview.
        try { return canvasHost != null && (!NoClosePrompt || OpenSnapTest) && File.Exists(path) && new FileInfo(path).Length >= OpenPreviewMinMb * 1048576; }
        catch { return false; }
    }
    static string SnapBase(string path) => Path.Combine(Thumbs.Dir, "khungmo", Path.GetFileNameWithoutExtension(Thumbs.CachePath(path)));
    static string? ValidSnap(string path)        // ảnh chụp chỉ dùng khi kích thước/thời điểm sửa file còn khớp
    {
        try
        {
            string b = SnapBase(path), png = b + ".png", meta = b + ".txt";
            if (!File.Exists(png) || !File.Exists(meta)) return null;
            var fi = new FileInfo(path);
            var parts = File.ReadAllText(meta).Split(' ');
            // The .txt file holds "length ticks" separated by a space. The snapshot is used only
            // when both still equal the file's current length and last-write UTC ticks, so an
            // edited file never shows a stale image.
            return parts.Length >= 2 && parts[0] == fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                && parts[1] == fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) ? png : null;
        }
        catch { return null; }
    }
    void ShowOpenPreview(string path, string name)
    {
        OpenPreviewKind = "";
        OpenPreviewMs = 0;
        openPreviewSw = Stopwatch.StartNew();
        try
        {
            if (!PreviewAllowed(path)) return;
            HideOpenPreview();
            string? snap = ValidSnap(path);
            var sc = SceneRenderer.Background;
            // With a snapshot, the overlay uses the renderer's background colour, so swapping to
            // the real drawing does not flash.
            var ov = new Grid { Background = new SolidColorBrush(snap != null ? Avalonia.Media.Color.FromRgb(sc.Red, sc.Green, sc.Blue) : Avalonia.Media.Color.FromRgb(21, 25, 29), 1), IsHitTestVisible = false };
            var pill = new Border { Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(200, 21, 25, 29), 1), CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = snap != null ? VerticalAlignment.Bottom : VerticalAlignment.Center, Margin = snap != null ? new Thickness(0, 0, 0, 16) : default };
            pill.Child = new TextBlock { Text = Dalmerix.Studio.Lang.T("Đang mở ") + name + "…", Foreground = Brushes.White, FontSize = 14 };
            ov.Children.Add(pill);
            canvasHost.Children.Add(ov);
            openOverlay = ov;
            if (snap != null)
                try { ov.Children.Insert(0, new Image { Source = new Bitmap(snap), Stretch = Stretch.Uniform }); OpenPreviewKind = "khung"; OpenPreviewMs = openPreviewSw.Elapsed.TotalMilliseconds; return; } catch { }
            // không có ảnh chụp ⇒ nạp nền ảnh thu nhỏ lấy từ file
            Task.Run(() => Thumbs.Get(path)).ContinueWith(t =>
            {
                var png = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                if (png == null) return;
                Dispatcher.UIThread.Post(() =>
                {
                    // The open may have finished, or another open may have started, before the
                    // thumbnail arrived. Only the overlay this call created is filled.
                    if (!ReferenceEquals(openOverlay, ov)) return;
                    try
                    {
                        ov.Children.Insert(0, new Image { Source = new Bitmap(png), Stretch = Stretch.Uniform, Opacity = 0.55, Margin = new Thickness(24) });
                        OpenPreviewKind = "thu nhỏ"; OpenPreviewMs = openPreviewSw.Elapsed.TotalMilliseconds;
                    }
                    catch { }
                });
            });
        }
        catch { }
    }
    void HideOpenPreview()
    {
        if (openOverlay == null) return;
        try { canvasHost.Children.Remove(openOverlay); } catch { }
        openOverlay = null;
    }
    // Gỡ khung xem trước khi bản vẽ đã hiển thị xong (tối đa 5 giây).
    async void HideOpenPreviewWhenDrawn()
    {
        var ov = openOverlay;
        if (ov == null) return;
        var sw = Stopwatch.StartNew();
        // Wait one short tick first, so Settled does not still read true from the previous scene.
        await Task.Delay(30);
        // Stop waiting if another preview replaced this one. After 5000 ms the overlay is removed
        // even if drawing has not settled.
        while (sw.ElapsedMilliseconds < 5000 && ReferenceEquals(openOverlay, ov) && !View.Settled)
            await Task.Delay(30);                     // chờ vẽ xong
        if (ReferenceEquals(openOverlay, ov)) HideOpenPreview();
    }
    // Lưu ảnh chụp sau khi mở — chờ hiển thị ổn định (tối đa 15 giây); camera đã đổi kể từ lúc mở thì không lưu.
    async Task SaveOpenSnapLater(string path, Scene sc)
    {
        try
        {
            if (!PreviewAllowed(path)) return;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 15000 && !View.Settled) await Task.Delay(50);
            // A snapshot is taken only of the same Model scene that was opened, and never of paper
            // space.
            if (!View.Settled || !ReferenceEquals(View.Scene, sc) || View.Paper != null || (Ed != null && !ReferenceEquals(Ed.Cs?.Scene, sc))) return;   // scene đã đổi ⇒ không chụp
            // The camera must still be the one set at open. Any pan or zoom would make the saved
            // image mismatch the next opening view.
            if (Math.Abs(View.View.Cx - openCx) > 1e-9 * Math.Max(1, Math.Abs(View.View.Cx))
                || Math.Abs(View.View.Cy - openCy) > 1e-9 * Math.Max(1, Math.Abs(View.View.Cy))
                || Math.Abs(View.View.K - openK) > 1e-12 * Math.Max(1, View.View.K)) return;       // camera đã đổi kể từ lúc mở ⇒ không chụp
            await WriteSnap(path);
        }
        catch { }
    }
}
