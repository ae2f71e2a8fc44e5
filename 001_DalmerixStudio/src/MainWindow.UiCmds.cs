/*
 * Implements the window's UI-level commands. It draws and tears down the guided tour, and offers a
 * QA probe that measures window chrome for overlaps and overflow. RunUiCmd maps a string command
 * id to a window action and returns false for ids it does not know, so a caller can hand those
 * elsewhere; IsCheckedCmd answers the matching checked state, with null meaning the id is not a
 * toggle. Most dispatcher branches finish through Done or Aid, which put keyboard focus back in
 * the command box. The tour fields (tour, tourTab, tourCard, tourTimer) are shared by TourRender,
 * EndTourIfTab and EndTour, and EndTour is the one place that clears all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Attributes;
using ACadSharp.Objects;
using ACadSharp.IO;
using Point = Avalonia.Point;
// ReSharper disable AccessToModifiedClosure
// ReSharper disable PossiblyMistakenUseOfParamsMethod

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>Vẽ lại Bảng Tour (dấu tích + mục hiện ▸) từ trạng thái các bước.</summary>
    private void TourRender()
    {
        // Nothing to draw once EndTour has nulled the step list, so a render that fires after
        // teardown is harmless.
        if (tour == null) return;
        var txt = Br("#E8ECEF"); var mute = Br("#77838E"); var green = Br("#7FCB8A"); var amber = Br("#E3A443");
        // The current step is the first unfinished one in list order, not the next after the last
        // finished one: with steps [done, pending, done] this gives done = 2 and cur = the second
        // step.
        int done = tour.Count(t => t.Ok);
        var cur = tour.FirstOrDefault(t => !t.Ok);
        // When every step is done the header shows a closing message, with one wording for the
        // basic tour (empty tourKind) and another for discipline tours. Otherwise it shows the
        // title plus a counter such as "… — 2 / 5".
        tourHead!.Text = cur == null
            ? Lang.T(tourKind == "" ? "Xong! Bạn đã nắm các thao tác cơ bản" : "Xong! Bạn đã đi hết các bước chính")
            : Lang.T(TourTitle()) + " — " + done + " / " + tour.Count;
        foreach (var t in tour)
        {
            // Steps are compared by identity, so two steps with equal content still mark only the
            // one that is actually current.
            bool isCur = ReferenceEquals(t, cur);
            // Finished steps get a check mark in green, the current step an arrow in amber, and
            // pending steps a hollow circle in the muted colour; finished headings are also
            // dimmed.
            t.Mark.Text = t.Ok ? "✓" : (isCur ? "›" : "○");
            t.Mark.Foreground = t.Ok ? green : (isCur ? amber : mute);
            t.Head.Foreground = t.Ok ? mute : txt;
            t.Body.IsVisible = isCur;   // chỉ mục đang làm mới hiện lời dẫn
        }
        if (cur == null)
        {
            // The bottom row is cleared before the two links are added, so rendering the finished
            // state again does not stack duplicate links.
            tourBottom!.Children.Clear();
            // The tour is ended before the samples open, so its card is off the canvas when the
            // new drawing appears.
            var open = Link("Mở bản vẽ mẫu", () => { EndTour(); OpenSamples(); });
            open.Margin = new Avalonia.Thickness(0, 0, 16, 0);
            tourBottom.Children.Add(open);
            tourBottom.Children.Add(Link("Đóng", EndTour));
            tourTimer?.Stop();   // hết tour: dừng dò
        }
    }

    /// <summary>Tab đang chạy tour bị đóng → hủy tour luôn.</summary>
    private void EndTourIfTab(DocTab t)
    {
        // Only the tab that hosts the tour cancels it; closing any other tab leaves the tour
        // running.
        if (tour != null && ReferenceEquals(t, tourTab)) EndTour();
    }

    /// <summary>Hủy tour: dừng dò thao tác, bỏ Thẻ khỏi lưới. Idempotent.</summary>
    private void EndTour()
    {
        // The timer is stopped and released before the state is nulled, so no later tick can call
        // TourRender on a half-cleared tour. The null checks let this run any number of times.
        tourTimer?.Stop(); tourTimer = null;
        if (tourCard != null && canvasHost != null) canvasHost.Children.Remove(tourCard);
        tourCard = null; tour = null; tourTab = null;
    }

    /// <summary>QA: thanh ruy-băng (vùng dải) hiện phần tử nào.</summary>
    internal Control? RibbonBarForTest => ribbonBar;

    /// <summary>QA: hàng trạng thái dưới cùng (phần tử chứa ô tọa độ).</summary>
    internal Control? StatusBarForTest => statusCoord == null ? null : statusCoord.Parent as Control;

    /// <summary>QA: dừng soi chuyển động (End).</summary>
    internal void TestUxEnd() => UxEnd();

    /// <summary>Dò khung cửa sổ: ghi các chỗ chồng lấn/tràn ra ngoài vào probs, trả về tóm tắt.</summary>
    internal string ChromeProbe(List<string> probs, string name)
    {
        // Forces a layout pass so Bounds and TranslatePoint below reflect the current window size
        // rather than the last arranged one.
        UpdateLayout();
        double W = ClientSize.Width;
        // L and R give a control's left and right edge in window coordinates. They yield NaN when
        // TranslatePoint finds no common visual root, and every query filters those out.
        Func<Control, double> L = c => c.TranslatePoint(new Point(0, 0), this)?.X ?? double.NaN;
        Func<Control, double> R = c => c.TranslatePoint(new Point(c.Bounds.Width, 0), this)?.X ?? double.NaN;
        // Rounds to whole DIPs with invariant culture, so problem messages read the same on any
        // locale.
        Func<double, string> S = v => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        // 1) Hàng thẻ phải DỪNG TRƯỚC vùng nút bên phải (các phần tử Dock.Right của đầu ruy-băng).
        if (tabRow != null && ribbonHead != null)
        {
            // Rightmost edge of any visible tab. An empty row defaults to 0, so it can never be
            // reported as overlapping.
            double rightEdge = tabRow.Children.OfType<Control>().Where(c => c.IsVisible && c.Bounds.Width > 0)
                .Select(R).Where(x => !double.IsNaN(x)).DefaultIfEmpty(0).Max();
            // Leftmost edge of the right-docked header parts, defaulting to the window width when
            // none are visible. With tabs reaching 812 and buttons starting at 800, the check
            // reports "812 > 800"; the half-DIP margin absorbs rounding.
            double rightStart = ribbonHead.Children.OfType<Control>()
                .Where(c => c != tabRow && c.IsVisible && c.Bounds.Width > 0 && DockPanel.GetDock(c) == Dock.Right)
                .Select(L).Where(x => !double.IsNaN(x)).DefaultIfEmpty(W).Min();
            if (rightEdge > rightStart + 0.5)
                probs.Add($"{name} | hàng thẻ đè phần bên phải: thẻ tới {S(rightEdge)} > {S(rightStart)}");
        }

        // 2) Không nút nào bị đẩy ra NGOÀI cửa sổ: nút tìm, nút ≡; công tắc không đè nút bộ môn.
        if (findBtn != null && (!findBtn.IsEffectivelyVisible || R(findBtn) > W + 0.5))
            probs.Add($"{name} | nút tìm lệnh không thấy / ngoài cửa sổ");
        if (aidsPanel != null && statusMenuBtn != null)
        {
            // When the discipline bar is missing or hidden, discR is 0, so the overlap test can
            // only fire if the aids panel starts left of the window.
            double menuR = R(statusMenuBtn), auxL = L(aidsPanel), discR = discBar != null && discBar.IsVisible ? R(discBar) : 0;
            if (menuR > W + 0.5) probs.Add($"{name} | nút ≡ ngoài cửa sổ ({S(menuR)} > {S(W)})");
            if (auxL < discR - 0.5) probs.Add($"{name} | công tắc đè nút bộ môn ({S(auxL)} < {S(discR)})");
        }

        // 3) Dãy biểu tượng bảng phải nằm TRONG cửa sổ.
        if (sideStrip != null && sideStrip.IsEffectivelyVisible && R(sideStrip) > W + 0.5)
            probs.Add($"{name} | dãy biểu tượng bảng ngoài cửa sổ");

        // The summary covers whether the find button shows its text label, the aids panel width,
        // and the side panel width when that panel is visible.
        return $"tìm lệnh {(findBtnLabel != null && findBtnLabel.IsVisible ? "có chữ" : "chỉ kính lúp")}, " +
               $"công tắc {(aidsPanel != null ? S(aidsPanel.Bounds.Width) : "?")} DIP" +
               (propsPanel != null && propsPanel.IsVisible ? $", bảng {S(propsPanel.Bounds.Width)}" : "");
    }

    /// <summary>Dispatch lệnh UI (gọi từ CmdLine + phím tắt). Bọc lệnh text động cần MainWindow.</summary>
    private bool RunUiCmd(string id)
    {
        // Everything after the 7-character "SAMPLE:" prefix is the sample type, so "SAMPLE:x"
        // loads "x". It returns true without Done, so focus is not pulled to the command box.
        if (id != null && id.StartsWith("SAMPLE:", StringComparison.Ordinal)) { ShowSample(id[7..]); return true; }
        // The text after "BOMON_" is looked up as a discipline name. An unknown name falls through
        // to the switch, where the default branch returns false.
        if (id != null && id.StartsWith("BOMON_", StringComparison.Ordinal)) { int bi = DisciplineView.IndexOf(id[6..]); if (bi >= 0) { SetDiscipline(bi); return Done(); } }
        switch (id)
        {
            case "ZE": View.ZoomExtents(); return Done();
            case "ZIN": ZoomBy(1.5); return Done();
            case "ZOUT": ZoomBy(1 / 1.5); return Done();
            // Pop fails when no earlier view was pushed (ZoomBy pushes one), and the user gets a
            // history note instead of a redraw.
            case "ZPREV":
                if (View.View.Pop()) View.InvalidateScene(); else AddHistory("Không còn khung nhìn trước");
                return Done();
            case "LANG_VI":
            case "LANG_EN": SetLanguage(id == "LANG_EN"); return Done();
            case "LAMMIN": // Làm mịn nét vẽ
                SceneRenderer.LineSmoothing = !SceneRenderer.LineSmoothing;
                View.InvalidateScene();
                AddHistory(SceneRenderer.LineSmoothing ? "Làm mịn nét: bật" : "Làm mịn nét: tắt");
                return Done();
            case "SNAP": Ctl.SnapOn = !Ctl.SnapOn; return Aid();
            // Ortho and polar are mutually exclusive: switching one on switches the other off, but
            // switching one off leaves the other alone.
            case "ORTHO": Ctl.OrthoOn = !Ctl.OrthoOn; if (Ctl.OrthoOn) Ctl.PolarOn = false; return Aid();
            case "POLAR": Ctl.PolarOn = !Ctl.PolarOn; if (Ctl.PolarOn) Ctl.OrthoOn = false; return Aid();
            case "OTRACK": Ctl.OTrackOn = !Ctl.OTrackOn; return Aid();
            case "DYN": Ctl.DynOn = !Ctl.DynOn; return Aid();
            // Only the grid changes what is drawn, so it alone needs a scene redraw besides the
            // aid resync.
            case "GRID": Ctl.GridOn = !Ctl.GridOn; View.InvalidateScene(); return Aid();
            case "SNAPGRID": Ctl.SnapGridOn = !Ctl.SnapGridOn; return Aid();
            case "LWT": SceneRenderer.ShowLineWeights = !SceneRenderer.ShowLineWeights; View.InvalidateScene(); return Done();
            // These branches return true without Done, leaving focus wherever the toggled UI put
            // it.
            case "QPMODE": SetQpMode(!QpMode); return true;
            case "CHIADOI": SplitToggle(); return true; // giao diện Split
            case "MENUBAR": SetMenuBar(!MenuBarOn); return Done();
            case "COMMANDLINE": if (cmdArea != null) cmdArea.IsVisible = !cmdArea.IsVisible; return Done();
            case "COMMANDLINEHIDE": if (cmdArea != null) cmdArea.IsVisible = false; return Done();
            case "PROPERTIESCLOSE": case "HIDEPALETTES": if (propsPanel != null) propsPanel.IsVisible = false; return Done();
            case "SHOWPALETTES": if (propsPanel != null) propsPanel.IsVisible = true; return Done();
            case "PANELPROPS": ToggleSide(0); return Done();
            case "PANELLAYERS": StartCmd("LAYER"); return true; // bảng Lớp — mở Trình quản lý lớp
            // Clean-screen mode is left first, then the menu bar, ribbon, command area and side
            // panel are all forced visible, whatever their previous state.
            case "RIB": // hiện lại ruy-băng, khung lệnh và bảng bên
                if (cleanScreen) CleanScreen(false);
                SetMenuBar(true);
                if (ribbonBar != null) ribbonBar.IsVisible = true;
                if (cmdArea != null) cmdArea.IsVisible = true;
                if (propsPanel != null) propsPanel.IsVisible = true;
                return Done();
            case "QVLAYOUT": QuickViewMenu(layouts: true); return true;   // Xem nhanh Bố trí
            case "QVDRAWING": QuickViewMenu(layouts: false); return true; // Xem nhanh Bản vẽ
            case "QVLAYOUTCLOSE": case "QVDRAWINGCLOSE": return Done();
            case "ALLON": AllOn(); return Done();
            case "TOCURRENT": ToCurrent(); return Done();
            case "SELALL": Ctl.SelectAll(); return Done();
            // Any running command is escaped before the stretch command starts, so it never begins
            // inside another command's prompt.
            case "STRETCH": RunCmd(() => { if (!Ctl.IsIdle) Ctl.Escape(); Ctl.Start("KEOTUONG"); }); return Done();
            case "PLOT": ShowPlotDialog(); return true;
            case "PAGESETUP": ShowPageSetup(); return Done();
            case "SPELL": if (Ed != null) Dlg.ShowModal(new SpellDialog(Ed, Ctl), this); return Done();
            case "PUBLISH": // các tờ của mọi bản vẽ đang mở → một PDF, tên theo bản vẽ hiện hành
            {
                // The default PDF goes beside the current drawing when it has a folder, otherwise
                // into My Documents. The pattern match treats both a null and an empty directory
                // as missing.
                var pd = new PublishDialog(PublishDialog.Collect(Tabs), Path.Combine(Path.GetDirectoryName(DocPath ?? "") is { Length: > 0 } dir ? dir : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), PlotJobName() + ".pdf"));
                // Cancelling the dialog returns without publishing anything.
                if (Dlg.ShowModal(pd, this) != true) return Done();
                // A null result is treated as success: history then shows the output path, and
                // only in that case is the PDF opened on request.
                string err = PublishDialog.Run(pd.Chosen, pd.PdfPath, pd.Mono);
                AddHistory(err ?? Lang.T("Đã xuất bản ") + pd.PdfPath);
                if (err == null && pd.OpenAfter) Dlg.Open(pd.PdfPath);
                return Done();
            }
            case "PREVIEW": PlotPreview(); return true;
            case "PASTESPEC": PasteSpecial(); return true;
            case "DRAWINGRECOVERY": RecoveryList(); return true;
            case "CLEANSCREENON": CleanScreen(null); return Done();
            case "CLEANSCREENOFF": CleanScreen(false); return Done();
            case "RECOVER_UI": RecoverUi(); return true;
            case "DSETTINGS5": ShowOptions(); return true;
            case "IMPORTACAD": ImportFromAcad(); return Done();
            case "SCRIPT": RunScriptFile(null); return true;
            case "ETRANSMIT": ETransmit(); return Done();
            case "BAOLOI": ShowBugReport(); return true;
            case "TRANGDAU": ShowStartPage(); return true;
            case "TIMLENH": ShowFind(); return true;
            case "HDNHANH": StartTour(); return true;
            case "HDNHANH_KT": StartTour("kt"); return true;
            case "HDNHANH_KC": StartTour("kc"); return true;
            case "HDNHANH_QS": StartTour("qs"); return true;
            case "THUNGHIEM": StartUx(""); return true;
            case "THUNGHIEM_KT": StartUx("kt"); return true;
            case "THUNGHIEM_KC": StartUx("kc"); return true;
            case "THUNGHIEM_QS": StartUx("qs"); return true;
            case "MAUBV": OpenSamples(); return true;
            case "CNDCAD": ShowUpdate(); return true;
            case "TAPPDF": ExportPdfSet(); return Done();
            case "TAPPDFBO": DropPdfSet(); return Done();
            case "PLOTSTAMP":
            {
                var ps = new PlotStampDialog(PlotStamp.Current);
                // The stamp is replaced and saved only when the dialog is confirmed; cancelling
                // keeps the current stamp.
                if (Dlg.ShowModal(ps, this) == true) { PlotStamp.Current = ps.Stamp; PlotStamp.Save(); }
                return Done();
            }
            case "SHXDIR": ChooseShxDir(); return true;
            // The history message reads VnLisp.On after Set, so it reports the new state.
            case "PHIMTATVN_ON": VnLisp.Set(!VnLisp.On); AddHistory(VnLisp.On ? "Tên tắt LISP Việt: BẬT" : "Tên tắt LISP Việt: tắt"); return Done();
            // Menu ngữ cảnh hatch
            case "CTX_HATCHLIST": RunCmd(() => Ctl.Submit("L")); return Done();
            case "CTX_HATCHUNDO": RunCmd(() => Ctl.Submit("U")); return Done();
            case "CTX_HATCHCLOSE": RunCmd(() => Ctl.Submit("")); return Done();
            case "CTX_HATCHANNO": RunCmd(() => Ctl.Submit("AN")); return Done();
            // False tells the caller the id was not a UI command here.
            default: return false;
        }
    }
    /// <summary>
    /// Focus returns to the command box so the user can keep typing commands right after a click.
    /// </summary>
    private bool Done() { CmdBox.Focus(); return true; }
    /// <summary>
    /// Aid also resyncs the drafting-aid toggle displays with the Ctl flags that were just flipped.
    /// </summary>
    private bool Aid() { SyncAids(); CmdBox.Focus(); return true; }

    /// <summary>
    /// Returns the checked state for toggle-like ids and null for anything else, so an unknown id
    /// is kept distinct from an unchecked one.
    /// </summary>
    public bool? IsCheckedCmd(string id)
    {
        if (id != null && id.StartsWith("BOMON_", StringComparison.Ordinal))
        {
            int bi = DisciplineView.IndexOf(id[6..]);
            // A discipline is checked when the open editor uses that index; with no editor open it
            // reads false.
            if (bi >= 0) return Ed != null && Ed.Discipline == bi;
        }
        switch (id)
        {
            case "SNAP": return Ctl.SnapOn;
            case "ORTHO": return Ctl.OrthoOn;
            case "POLAR": return Ctl.PolarOn;
            case "OTRACK": return Ctl.OTrackOn;
            case "DYN": return Ctl.DynOn;
            case "GRID": return Ctl.GridOn;
            case "SNAPGRID": return Ctl.SnapGridOn;
            case "LWT": return SceneRenderer.ShowLineWeights;
            case "LAMMIN": return SceneRenderer.LineSmoothing;
            case "QPMODE": return QpMode;
            case "CHIADOI": return SplitOn;
            case "MENUBAR": return MenuBarOn;
            // Reports visible when the command area does not exist, so the toggle never shows as
            // off by mistake.
            case "COMMANDLINE": return cmdArea == null || cmdArea.IsVisible;
            case "CLEANSCREENON": return cleanScreen;
            // Each side-panel id is checked only while the panel is visible and showing its own
            // tab index (0 to 3).
            case "PANELPROPS": return propsPanel != null && propsPanel.IsVisible && SideTab == 0;
            // Always unchecked, since RunUiCmd opens the layer manager for this id rather than a
            // side tab.
            case "PANELLAYERS": return false;
            case "BLOCKSPALETTE": return propsPanel != null && propsPanel.IsVisible && SideTab == 1;
            case "SHEETSET": return propsPanel != null && propsPanel.IsVisible && SideTab == 2;
            case "PROJECTBROWSER": return propsPanel != null && propsPanel.IsVisible && SideTab == 3;
            case "LIVE3D": return Live3DOn;
            case "SECTIONBOX": return Live3DOn && Pane3D != null && Pane3D.BoxOn;
            case "THEP3D": return KtLive3D.Rebar;           // thép gia cường trong Live 3D
            case "PHIMTATVN_ON": return VnLisp.On;        // tên tắt LISP Việt
            case "LANG_VI": return !Lang.En;
            case "LANG_EN": return Lang.En;
            case "CTX_HATCHANNO": return Ctl.HatchAnno;
            case "SHADOWS3D": return Gfx3D.Shadows;
            case "AMBIENT3D": return Gfx3D.Ambient;
            case "SILHOUETTE3D": return Gfx3D.Silhouettes;
            case "DETAIL3DCOARSE": return Gfx3D.Detail == 0;
            case "DETAIL3DMEDIUM": return Gfx3D.Detail == 1;
            case "DETAIL3DFINE": return Gfx3D.Detail == 2;
            case "DETAIL2DCOARSE": return View2D.Detail == 0;
            case "DETAIL2DMEDIUM": return View2D.Detail == 1;
            case "DETAIL2DFINE": return View2D.Detail == 2;
            case "STYLE2DDRAWN": return View2D.Style == 0;
            case "STYLE2DMATERIAL": return View2D.Style == 1;
            case "STYLE2DMONO": return View2D.Style == 2;
            case "ROOMCOLORFILL": return View2D.RoomFill;
            case "ROOMLEGEND": return View2D.RoomLegend;
            case "PLANUNDERLAY": return View2D.Underlay;
            case "VS3DWIREFRAME": return Cur3DStyle() == VisualStyle3D.Wire;
            case "VS3DHIDDEN": return Cur3DStyle() == VisualStyle3D.Hidden;
            case "VS3DSHADED": return Cur3DStyle() == VisualStyle3D.Shaded;
            case "VS3DSHADEDEDGES": return Cur3DStyle() == VisualStyle3D.ShadedEdges;
            case "VS3DCONSISTENT": return Cur3DStyle() == VisualStyle3D.Consistent;
            case "VS3DREALISTIC": return Cur3DStyle() == VisualStyle3D.Realistic;
            case "VS3DRAYTRACE": return Cur3DStyle() == VisualStyle3D.RayTrace;
            default: return null;
        }
    }

    private void ZoomBy(double k) // phóng to/thu nhỏ quanh tâm khung nhìn
    {
        var v = View.View;
        // Before the view has a width there is no centre to zoom about. The pushed view lets ZPREV
        // undo the zoom; k = 1.5 zooms in and 1/1.5 reverses it.
        if (v.W <= 0) return;
        v.Push();
        v.ZoomAt(v.W / 2, v.H / 2, k);
        View.InvalidateScene();
    }

    private void ToggleSide(int tab)
    {
        if (propsPanel == null) return;
        // Clicking the tab already shown hides the panel. Any other case shows the panel and
        // switches it to that tab.
        if (propsPanel.IsVisible && SideTab == tab) propsPanel.IsVisible = false;
        else { propsPanel.IsVisible = true; SideTab = tab; }
    }

    private void AllOn() // bật mọi lớp (kể cả lớp đông)
    {
        if (Ed == null) return;
        // Layers that are off or frozen are collected first; an empty list only adds a note and
        // opens no Begin/End block.
        var off = Doc!.Layers.Where(l => !l.IsOn || (l.Flags & LayerFlags.Frozen) != 0).ToList();
        if (off.Count == 0) { AddHistory("Mọi lớp đã bật"); return; }
        // The state changes sit between Begin and End under a label that includes the count.
        Ed.Begin($"Bật hết {off.Count} lớp");
        foreach (var l in off) Ed.SetLayerState(l, true, false);
        Ed.End();
        View.InvalidateScene();
        AddHistory($"Đã bật {off.Count} lớp");
    }

    private void ToCurrent() // đổi lớp đối tượng đã chọn sang lớp hiện hành
    {
        if (Ed == null) return;
        if (Ed.Selection.Count == 0) { AddHistory("Chưa chọn đối tượng nào"); return; }
        // The selection is copied to a list before the change, and the editor's LastNote is then
        // echoed to history.
        Ed.SetLayer(Ed.Selection.ToList(), Ed.CurrentLayer);
        AddHistory(Ed.LastNote);
    }

    private void QuickViewMenu(bool layouts) // menu bố trí/tab đang mở, 1 cú bấm đổi
    {
        var m = new ContextMenu();
        if (layouts && Doc != null) // Xem nhanh Bố trí
        {
            // The Model entry is checked while no layout is current. Layouts named "Model" in any
            // letter case are skipped, and the rest appear in TabOrder.
            var model = new MenuItem { Header = Lang.T("Mô hình"), ToggleType = MenuItemToggleType.Radio, IsChecked = CurLayout == null };
            model.Click += (_, _) => SetLayout(null);
            m.Items.Add(model);
            foreach (var ly in Doc.Layouts.Where(x => !string.Equals(x.Name, "Model", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.TabOrder))
            {
                // Each handler captures its own copy of the loop variable, so a click opens the
                // layout it was built for.
                var ll = ly;
                var mi = new MenuItem { Header = ly.Name, ToggleType = MenuItemToggleType.Radio, IsChecked = CurLayout == ly };
                mi.Click += (_, _) => SetLayout(ll);
                m.Items.Add(mi);
            }
        }
        else
        {
            foreach (var t in Tabs)
            {
                var tt = t;
                // Tabs whose editor is modified get a trailing " *".
                var mi = new MenuItem { Header = t.Name + (t.Ed != null && t.Ed.Modified ? " *" : ""), ToggleType = MenuItemToggleType.Radio, IsChecked = Cur == t };
                mi.Click += (_, _) => Activate(tt);
                m.Items.Add(mi);
            }
        }
        m.Open(View);
    }

    private void RecoveryList() // mở danh sách bản tự khôi phục (mới nhất trước)
    {
        List<string> files;
        // Files are sorted newest first by last write time. A missing folder or any IO error gives
        // an empty list and the "none found" note.
        try { files = Directory.Exists(RecoverDir) ? Directory.GetFiles(RecoverDir, "*.dwg").OrderByDescending(File.GetLastWriteTime).ToList() : new List<string>(); }
        catch { files = new List<string>(); }
        if (files.Count == 0) { AddHistory("Không có bản tự lưu khôi phục nào"); return; }
        var m = new ContextMenu();
        foreach (var f in files)
        {
            var ff = f; // closure
            var mi = new MenuItem { Header = Path.GetFileName(f) + "   " + File.GetLastWriteTime(f).ToString("HH:mm dd/MM") };
            mi.Click += async (_, _) =>
            {   // mở như tệp thường, rồi tách khỏi đường dẫn của bản khôi phục
                // After a successful open the tab is detached from the recovery file's path and
                // renamed with a recovery suffix, so a later save cannot overwrite the recovery
                // copy.
                if (await OpenPath(ff) && Cur != null) { Cur.Path = null; Cur.Name = Path.GetFileNameWithoutExtension(ff) + Lang.T(" (khôi phục)"); DocPath = ""; RefreshDocTabs(); }
            };
            m.Items.Add(mi);
        }
        m.Open(View);
    }

    /// <summary>Tải bản vẽ mẫu thành tab mới chưa gắn đường dẫn file.</summary>
    public void ShowSample(string type)
    {
        try
        {
            // The sample scene is converted to an in-memory document and loaded with no file path.
            // Any failure is reported to history instead of being thrown.
            var scene = DalmerixScene.Sample(type, out var note);
            var doc = DalmerixCad.ToDocument(scene);
            Load(doc, DalmerixScene.Label(type), null, null);
            AddHistory(note + " — " + doc.Entities.Count() + " đối tượng (Dalmerix.Core → bản vẽ trong bộ nhớ)");
        }
        catch (Exception ex) { AddHistory("Lỗi dựng chi tiết " + type + ": " + ex.Message); }
    }

    private void PlotPreview() // Xem trước in: bố trí hiện hành, hoặc vùng nhìn thấy của Model
    {
        if (Ed == null) return;
        PlotPage? page = null;
        // A layout page is used when the current layout yields one; otherwise, or in Model space,
        // the preview falls back to the visible extents.
        if (CurLayout != null) page = Plot.LayoutPage(CurLayout);
        if (page == null)
        {
            if (!Ed.ModelCs.Scene.VisibleExtents(out var x0, out var y0, out var x1, out var y1)) { AddHistory("Bản vẽ trống — không có gì để in"); return; }
            // Extents taller than wide give a 297 × 420 page, otherwise 420 × 297. For example,
            // extents 100 wide and 300 high give PW 297 and PH 420.
            bool land = (y1 - y0) > (x1 - x0);
            page = new PlotPage { Name = "Model", Title = "Model", X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, PW = land ? 297 : 420, PH = land ? 420 : 297, K = 0 };
        }
        var err = PlotPreviewPages(new List<PlotPage> { page }, new PlotOpts());
        if (err != null) AddHistory(err);
    }

    /// <summary>Chọn thư mục phông .shx rồi dựng lại chữ.</summary>
    private void ChooseShxDir()
    {
        // The picker starts in the saved font folder only if that folder still exists.
        var dir = Dlg.PickFolder(Lang.T("Thư mục chứa phông .shx (romans, txt, phông Việt…)"),
            !string.IsNullOrEmpty(ShxFont.UserDir) && Directory.Exists(ShxFont.UserDir) ? ShxFont.UserDir : null, this);
        if (dir == null) return;
        int n = 0;
        // The file count only feeds the message; an unreadable folder counts as 0 but is still
        // accepted.
        try { n = Directory.GetFiles(dir, "*.shx").Length; } catch { /* thư mục không đọc được */ }
        ShxFont.UserDir = dir;
        // The choice is persisted only when NoClosePrompt is off, and a storage failure is
        // ignored.
        if (!NoClosePrompt) { try { TorvoLia.UiMem.Set("shx_dir", dir); } catch { } }
        // The font cache is reset before each tab regenerates, so the text is rebuilt with the new
        // folder. A tab that fails is skipped so the others still regenerate.
        DimGen.ResetFonts();
        foreach (var d in Tabs) { try { d.Ed.Regen(); } catch { /* tab lỗi font chữ */ } }
        View.InvalidateScene();
        AddHistory($"Thư mục phông SHX: {dir} ({n} tệp .shx) — đã vẽ lại chữ");
    }

    /// <summary>Bọc 1 phần UI trong LayoutTransformControl phóng theo UiScaleAva.K;
    /// lớp bọc lấy Dock và ẩn/hiện theo phần gốc.</summary>
    private Control Scaled(Control c)
    {
        // The wrapper copies the child's Dock so DockPanel places it where the child would have
        // gone. IsVisible is bound from the child, so hiding the child hides the wrapper.
        var w = new LayoutTransformControl { Child = c, LayoutTransform = new ScaleTransform(UiScaleAva.K, UiScaleAva.K) };
        DockPanel.SetDock(w, DockPanel.GetDock(c));
        w.Bind(IsVisibleProperty, c.GetObservable(IsVisibleProperty));   // ẩn/hiện theo phần gốc
        // Each wrapper is kept in scaledParts.
        scaledParts.Add(w); // ghi lại các phần đã bọc
        return w;
    }

    /// <summary>Khởi tạo tỷ lệ phóng giao diện: chạy với tham số "--…" thì dùng 100%,
    /// còn lại lấy tỷ lệ đã lưu.</summary>
    private void InitUiScale()
    {
        UiScaleAva.Hook();
        // A first argument starting with "--" forces 100%; otherwise the saved percentage is used,
        // so a saved 125 gives K = 1.25.
        int s = Program.Args.Length > 0 && Program.Args[0].StartsWith("--", StringComparison.Ordinal) ? 100 : SavedUiScale();
        uiScale = s;
        UiScaleAva.K = s / 100.0;
        if (s != 100) UiScaleAva.Apply(); // layout dựng từ đầu theo K
    }
}
