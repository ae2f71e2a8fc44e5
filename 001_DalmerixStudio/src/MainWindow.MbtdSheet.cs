/*
 * Builds the MBTD parameter form in mbtdForm, binding each control to a field of PlanState.Opt
 * through a bga context so edits write straight back, and records controls by key in mbtdCtl. That
 * key map lets the test hooks set and read controls the way a user would, and lets MbtdPvApply
 * push a value picked on the plan picture into its header text box. ShowMbtdEditStart gathers
 * possible starting plans (the plan in progress, a matching auto-save, the shown proposal, an
 * empty lot) and OpenMbtdEditor opens the canvas editor, tracking it in mbtdEdit. The last part
 * wires view and controller hooks for paper layouts and for model space inside a viewport, and
 * ApplySpace / RestoreSpace switch the editor space, view and controller flags between model and
 * paper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using TorvoLia;

namespace Dalmerix.Studio;

// MBTD parameter sheet, the free-layout editor entry, test hooks and model / paper space switching.
public sealed partial class MainWindow : Window
{
    // fills the MBTD parameter panel from PlanState.Opt; every field writes straight back into it
    void BuildMbtdForm()
    {
        // Load is called before Opt is read, so the form binds to whatever Opt holds after
        // loading; mbtdFormOpt keeps the object the controls now write into.
        PlanState.Load();
        PgOpt o = mbtdFormOpt = PlanState.Opt;  // driven table (test hooks) shares PlanState.Opt
        mbtdFormSig = MbtdSig();
        var form = mbtdForm; if (form == null) return;      // no panel: leave Opt as PlanState had it
        // Clearing the map along with the panel keeps mbtdCtl in step with a rebuild; otherwise
        // old keys would still reach detached controls through the test hooks and MbtdPvApply.
        form.Children.Clear(); mbtdCtl.Clear();
        var ci = MbCI;
        // bga carries the shared context for every getter / setter pair below: this window, the
        // bound Opt, the panel, the number culture and the levels container that BuildLevels fills
        // later.
        var b = new bga { uib = this, o = o, form = form, ci = ci, levelsBox = new StackPanel() };
        MbtdSection(form, "Khu đất");
        // The lot description line appears only when a lot is set; a null LotInfo becomes an empty
        // text rather than failing.
        if (PlanState.HasLot)
            form.Children.Add(new TextBlock { Text = Lang.T(PlanState.LotInfo ?? ""), Foreground = DlgUi.Dim,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 4) });
        // Each field is keyed ("w", "d", ...) so it can later be found in mbtdCtl; the two
        // trailing flags differ per field and are passed through as given.
        MbtdField(form, ci, "w", "Rộng mặt tiền (m)", b.GetWidth, b.SetWidth, true, false);
        MbtdField(form, ci, "d", "Chiều sâu lô (m)", b.GetDepth, b.SetDepth, true, false);
        MbtdField(form, ci, "front", "Lùi trước — sân trước (m)", b.GetFront, b.SetFront, true, true);
        MbtdField(form, ci, "rear", "Lùi sau — sân sau (m)", b.GetRear, b.SetRear, true, true);
        b.AddCombo(form, "house", "Loại nhà", new[] { "Nhà phố (nhà ống)", "Biệt thự" },
               b.GetHouse, b.SetHouse, true);
        // The tooltip is attached by looking up the combo just added under "house", so AddCombo
        // has already stored it in mbtdCtl by this point.
        ToolTip.SetTip(mbtdCtl["house"], Lang.T(
            "Biệt thự: phần xây giữa lô (lùi trước / sau / hai bên), khối nhô phía trước một bên (mái trán tam giác), sảnh cột tròn + tam cấp bên cạnh, ban công các tầng trên sảnh, thang chữ U giữa nhà (vế theo bề ngang), phòng trước / sau mở ra sảnh giữa. Chọn biệt thự: chương trình mặc định biệt thự, mái Thái, mặt đứng tân cổ điển (sửa lại được)."));
        MbtdField(form, ci, "side", "Lùi hai bên — biệt thự (m)", b.GetSide, b.SetSide, true, true);
        ((InputElement)mbtdCtl["side"]).IsEnabled = o.House == 1;             // side setback is villa-only
        // MbtdCheckGrid returns a container already placed in the form; the AddCheck calls that
        // follow fill it.
        var f3 = MbtdCheckGrid(form);
        b.AddCheck(f3, "party", "Hai bên sát nhà bên", b.GetParty, b.SetParty);
        b.AddCheck(f3, "feng", "Phong thủy cơ bản", b.GetFeng, b.SetFeng);

        MbtdSection(form, "Công trình");
        var levelsBox = b.levelsBox;
        // The level rows are resized on every change to the floor count, so they keep matching
        // the floor count.
        b.AddCombo(form, "floors", "Số tầng (không kể tum)", b.Range(1, 8), b.GetFloorIndex, b.SetFloorIndex, false);
        var f1 = MbtdCheckGrid(form);
        b.AddCheck(f1, "tum", "Có tum (tầng mái)", b.HasTum, b.SetTum);
        b.AddCheck(f1, "stair", "Thang bộ", b.GetStair, b.SetStair);
        b.AddCheck(f1, "lift", "Thang máy", b.GetLift, b.SetLift);
        b.AddCheck(f1, "style", "Mặt đứng tân cổ điển", b.GetStyle, b.SetStyle);
        MbtdField(form, ci, "h1", "Cao tầng 1 (m)", b.GetH1, b.SetH1, true, false);
        MbtdField(form, ci, "hn", "Cao tầng lầu (m)", b.GetHn, b.SetHn, true, false);
        MbtdField(form, ci, "to", "Tường bao (mm)", b.GetTo, b.SetTo, false, false);
        MbtdField(form, ci, "ti", "Tường ngăn (mm)", b.GetTi, b.SetTi, false, false);
        b.AddCombo(form, "stairkind", "Kiểu thang", new[] { "Tự chọn", "Chữ U", "Thẳng dọc tường", "Chữ U quay ngang nhà" },
               b.GetStairKind, b.SetStairKind, true);
        b.AddCombo(form, "well", "Giếng trời", new[] { "Tự chọn", "Có", "Không" }, b.GetWell, b.SetWell, true);
        b.AddCombo(form, "roof", "Mái tầng trên cùng", new[] { "Mái bằng", "Mái Nhật", "Mái Thái", "Mansard" },
               b.GetRoof, b.SetRoof, true);

        MbtdSection(form, "Công năng từng tầng");
        // levelsBox goes into the form before BuildLevels fills it, so the per-floor rows sit
        // under this section heading and are rebuilt in place.
        form.Children.Add(levelsBox);
        b.BuildLevels();

        MbtdSection(form, "Vẽ ra bản vẽ");
        var fr = MbtdCheckGrid(form);
        // One checkbox per MbtdFlags entry, started from PlanState.Flag(key) and registered as
        // "f_" + key, so a test can reach, say, the "sets" flag as TestMbtdSet("f_sets", "0").
        foreach (var (key, label) in MbtdFlags)
        {
            var cb = new CheckBox { Content = Lang.T(label), IsChecked = PlanState.Flag(key),
                Foreground = MbFg, Margin = new Avalonia.Thickness(0, 1, 8, 1) };
            cb.Name = "f_" + key;                                     // findable: each thing can be turned off alone
            mbtdCtl["f_" + key] = cb;
            Cell2(fr, cb);
            if (key == "sets") ToolTip.SetTip(cb, Lang.T(
                "Sau khi vẽ: mỗi tầng thêm mặt bằng TƯỜNG XÂY (kích thước lọt lòng phòng), ĐỊNH VỊ CỬA (ký hiệu cửa), LÁT SÀN (gạch / gỗ theo phòng), TRẦN THẠCH CAO (giật cấp, cao trần) và BỐ TRÍ ĐÈN — như bộ hồ sơ thiết kế mẫu; bản sao nền không tính khối lượng."));
            // The two handlers run in subscription order: the binding stores the flag first, so
            // the flush, header and status refresh that follow already see the new value.
            cb.IsCheckedChanged += new MbtdFlagBinding { cb = cb, key = key, ctx = b }.OnChanged;   // stores the flag
            cb.IsCheckedChanged += (_, __) => { MbtdFlush(); MbtdHead(); MbtdSetStatus(); };
        }
        // Button row below the flags: the MDMB elevation button is always added, the reload button
        // only conditionally.
        var bp = new WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        Button mb = DlgUi.Btn("Mặt đứng / mặt tiền…");
        mb.Name = "mdmb";
        mb.Margin = new Avalonia.Thickness(0, 0, 6, 4);
        ToolTip.SetTip(mb, Lang.T("Mặt đứng / mặt tiền vẽ theo mặt bằng (mặt bằng MBTD đã vẽ hoặc tự vẽ): bấm đường nhìn NGOÀI nhà song song mặt nhà, một điểm về phía nhà, tên, điểm đặt — lệnh MDMB"));
        mb.Click += b.OnDrawClick;
        bp.Children.Add(mb);
        // The reload button is added only when MbtdHasCmd reports MBTDNAP, so the row never offers
        // that command when it is not available.
        if (MbtdHasCmd("MBTDNAP"))
        {
            Button nap = DlgUi.Btn("Nạp lại từ file .mbtd");
            nap.Name = "nap";
            nap.Margin = new Avalonia.Thickness(0, 0, 6, 4);
            ToolTip.SetTip(nap, Lang.T("Vẽ lại mặt bằng theo file bố trí .mbtd đã liên kết với bản vẽ — lệnh MBTDNAP"));
            nap.Click += b.OnDrawNapClick;
            bp.Children.Add(nap);
        }
        form.Children.Add(bp);
        form.Children.Add(new TextBlock { Text = Lang.T(
            "Lô theo khung đã chọn bằng MBTDLO (nút \"Chọn khung lô…\"; chưa chọn: vẽ xong "
            + "bấm điểm góc trái mặt tiền). \"Tự bố trí…\" = khung kéo thả: đặt phòng / thang / cửa "
            + "bằng tay; bấm ◀ ▶ để quay về phương án máy đề xuất."),
            Foreground = DlgUi.Dim, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 12, 0, 0) });
    }

    // ---- free layout: start dialog + canvas editor -------------
    /// <summary>"Tự bố trí…": pick a starting point, then open the editor window. Re-pressing
    /// shows the editor already open rather than asking again.</summary>
    void ShowMbtdEditStart()
    {
        // A second press brings back the editor already open, restoring it from minimized, and
        // returns without offering choices again.
        if (mbtdEdit != null)
        {
            if (mbtdEdit.WindowState == WindowState.Minimized) mbtdEdit.WindowState = WindowState.Normal;
            mbtdEdit.Activate();
            return;
        }
        // Parameters are loaded and flushed first, so the auto-save signature check and the new
        // plans below use the current values.
        PlanState.Load(); MbtdFlush();
        // choices and actions are parallel lists: the index the picker returns runs the matching
        // action. Their order is the plan in progress, the auto-save, the proposal, then the empty
        // start.
        var choices = new List<string>();
        var actions = new List<Action>();
        if (PlanState.Edit != null)
        {
            choices.Add("Tiếp tục bố trí đang làm");
            actions.Add(() => OpenMbtdEditor(PlanState.Edit));
        }
        // the auto-save on disk is offered only when it was made for the current parameters
        // and holds at least one room
        PgFree auto = null;
        string apath = MbtdAutoPath;
        // A missing path, unreadable file or parse failure only writes a log line; the auto-save
        // is then simply not offered.
        try
        {
            if (apath != null && File.Exists(apath))
            {
                PgFree a = PlanStore.Load(File.ReadAllText(apath, System.Text.Encoding.UTF8), PlanState.Opt, out _, out _);
                // Both tests must pass: a file whose signature matches but whose floors hold no
                // boxes at all (sum 0) is dropped, as is any file built for other parameters.
                if (PlanState.Sig(a.O) == PlanState.Sig(PlanState.Opt) && a.Floors.Sum(f => f.Boxes.Count) > 0) auto = a;
            }
        }
        catch (Exception ex) { RibbonUi.Log("MBTD tu luu: " + ex.Message); }
        // The auto-save is offered only when there is no plan in progress, even if it matches the
        // current parameters.
        if (auto != null && PlanState.Edit == null)
        {
            PgFree a = auto;
            choices.Add("Mở bố trí tự lưu lần trước");
            actions.Add(() => OpenMbtdEditor(a));
        }
        if (PlanState.Proposal != null)
        {
            choices.Add("Từ phương án máy đang xem");
            actions.Add(() => OpenMbtdEditor(PlanGen.FreeFrom(PlanState.Proposal, PlanState.Opt)));
        }
        // The empty start is always added last, so the list is never empty; when it is the only
        // entry it opens without asking.
        choices.Add("Bắt đầu trống (chỉ có khu đất)");
        actions.Add(() => OpenMbtdEditor(PlanGen.FreeNew(PlanState.Opt)));
        // a single choice opens straight away
        if (choices.Count == 1) { actions[0](); return; }
        // The picker is owned by the parameter window when one exists, else by the main window;
        // any index below 0 runs nothing.
        int i = MbtdUi.PickList(mbtdWin ?? (Window)this, "Tự bố trí (kéo thả)", choices.Select(x => Lang.T(x)).ToList());
        if (i >= 0) actions[i]();
    }

    /// <summary>Opens the canvas editor on an already-built plan, over the parameter sheet when
    /// that is showing.</summary>
    void OpenMbtdEditor(PgFree e)
    {
        // A null plan opens nothing and leaves mbtdEdit as it was.
        if (e == null) return;
        // The editor receives the auto-save path and a callback that runs MBTDVE to draw from it.
        var w = new MbtdEditWindow(e, MbtdAutoPath, () => MbtdRunCmd("MBTDVE"));
        // mbtdEdit is cleared only if it still points at this window, so closing an older editor
        // after a newer one opened keeps the newer reference.
        w.Closed += (s, a) => { if (mbtdEdit == w) mbtdEdit = null; };
        mbtdEdit = w;
        // over the parameter window so the parameters stay reachable while designing
        Window own = mbtdWin != null && mbtdWin.IsVisible ? mbtdWin : this;
        AvaUi.ClampToScreen(w, own);
        // An owner that is not visible cannot host the editor, so it is then shown without an
        // owner.
        if (own.IsVisible) w.Show(own); else w.Show();
    }

    // ---- test hooks: drive the MBTD sheet like the user does ----------------
    public void TestMbtdOpen() => ShowMbtd();
    public bool TestMbtdShown => mbtdWin != null && mbtdWin.IsVisible;
    public Window TestMbtdWindow => mbtdWin;
    /// <summary>
    /// Busy covers both a pending sheet regeneration and PlanState's own work, so a test waiting on
    /// it waits for both.
    /// </summary>
    public bool TestMbtdBusy => mbtdRegenPending || PlanState.Busy;
    public int TestMbtdPlans => PlanState.Plans.Count;
    public int TestMbtdIndex => PlanState.Index;
    public bool TestMbtdEditing => PlanState.Editing;
    public string TestMbtdTitle => mbtdTitle?.Text;
    public string TestMbtdMsg => mbtdMsg?.Text;
    public void TestMbtdFlush() { MbtdFlush(); MbtdHead(); }
    /// <summary>
    /// Returns false for a null or unknown key, an unsupported control, or a combo value that does
    /// not parse as an integer. Checkboxes take "1" or "true" in any case as checked and everything
    /// else as unchecked; "2" on a combo selects its third entry.
    /// </summary>
    public bool TestMbtdSet(string name, string value)
    {
        if (name == null || !mbtdCtl.TryGetValue(name, out Control c)) return false;
        switch (c)
        {
            case TextBox tb: tb.Text = value; return true;
            case CheckBox cb: cb.IsChecked = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); return true;
            case ComboBox x when int.TryParse(value, System.Globalization.NumberStyles.Integer, MbCI, out int v): x.SelectedIndex = v; return true;
            default: return false;
        }
    }
    /// <summary>
    /// Mirrors TestMbtdSet: checkboxes read back as "1" / "0" and combos as their index in MbCI;
    /// unknown keys and other control types give null.
    /// </summary>
    public string TestMbtdGet(string name) => name == null || !mbtdCtl.TryGetValue(name, out Control c) ? null
        : c switch { TextBox tb => tb.Text, CheckBox cb => cb.IsChecked == true ? "1" : "0",
            ComboBox x => x.SelectedIndex.ToString(MbCI), _ => null };
    public void TestMbtdStep(int d) => MbtdStep(d);
    /// <summary>
    /// After drawing, returns the sheet's message line, or "" when there is no message block.
    /// </summary>
    public string TestMbtdDraw() { MbtdDraw(); return mbtdMsg == null ? "" : mbtdMsg.Text; }
    public void TestMbtdClose() => CloseMbtdWindows();
    public bool TestMbtdSnap(string png) => mbtdPv != null && mbtdPv.SavePng(png);

    // the picture's on-screen rows — (key, current text) per entry
    public System.Collections.Generic.List<string> TestMbtdHots => mbtdPv == null ? new System.Collections.Generic.List<string>()
        : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(mbtdPv.TestHots, h => h.Ps[0].Key + "=" + h.Ps[0].Text));
    public bool TestMbtdClickHot(int i) => mbtdPv != null && mbtdPv.TestClickHot(i);
    public void TestMbtdRender() { if (mbtdPv != null) mbtdPv.InvalidateVisual(); }

    // writing a plan parameter back into the header fields; returns null on success or the
    // text to show
    string MbtdPvApply(PvParam p, double v)
    {
        // Only a text box can take the value; an unknown key, a null parameter, or a combo or
        // checkbox under that key gives the not-found message.
        if (p == null || !mbtdCtl.TryGetValue(p.Key, out Control co) || co is not TextBox tb)
            return Lang.T("Không thấy ô thông số này trong bảng.");
        if (!tb.IsEnabled) return Lang.T("Ô này đang khóa (vd. lùi hai bên chỉ dùng cho biệt thự).");
        // Metre values keep up to three decimals and other units are rounded to whole numbers:
        // 4.25 m is written as "4.25", 220.4 mm as "220".
        tb.Text = v.ToString(p.Unit == "m" ? "0.###" : "0", MbCI);
        return null;
    }

    // ---- test hooks: drive the editor window like the user does ----------------
    // how: 2 = the plan in progress / 1 = fresh / else = from the proposal on show
    public bool TestMbtdEditOpen(int how)
    {
        // The sheet is opened if needed, and any editor already open is detached from mbtdEdit
        // before closing, so its Closed handler leaves the field alone.
        if (mbtdWin == null) ShowMbtd();
        if (mbtdEdit != null) { MbtdEditWindow old = mbtdEdit; mbtdEdit = null; old.Close(); }
        MbtdFlush();
        // Returns false when the chosen source does not exist: how 2 with no plan in progress, or
        // any other value but 1 with no proposal shown.
        PgFree start = how == 2 ? PlanState.Edit : how == 1 ? PlanGen.FreeNew(PlanState.Opt)
            : PlanState.Proposal != null ? PlanGen.FreeFrom(PlanState.Proposal, PlanState.Opt) : null;
        if (start == null) return false;
        OpenMbtdEditor(start);
        return true;
    }
    public bool TestMbtdEditShown => mbtdEdit != null && mbtdEdit.IsVisible;
    public Window TestMbtdEditWindow => mbtdEdit;
    public int TestMbtdEditRooms(int floor = -1) => mbtdEdit == null ? -1 : mbtdEdit.TestRooms(floor);
    public int TestMbtdEditFloors => mbtdEdit == null || mbtdEdit.Ops == null ? -1 : mbtdEdit.Ops.E.Floors.Count;
    /// <summary>
    /// Reads -1 with no editor open; setting it then does nothing.
    /// </summary>
    public int TestMbtdEditFloor { get => mbtdEdit == null ? -1 : mbtdEdit.K; set { if (mbtdEdit != null) mbtdEdit.TestSetFloor(value); } }
    public string TestMbtdEditSelect(int i) => mbtdEdit == null ? null : mbtdEdit.TestSelect(i);
    public double[] TestMbtdEditBox(int i) => mbtdEdit == null ? null : mbtdEdit.TestBox(i);
    public string TestMbtdEditSelected => mbtdEdit == null ? null : mbtdEdit.Describe();
    public string TestMbtdEditMove(double dx, double dy) => mbtdEdit == null ? null : mbtdEdit.TestMove(dx, dy);
    public string TestMbtdEditClick(double x, double y) => mbtdEdit == null ? null : mbtdEdit.TestClick(x, y);
    public string TestMbtdEditDrag(double x0, double y0, double x1, double y1)
        => mbtdEdit == null ? null : mbtdEdit.TestDrag(x0, y0, x1, y1);
    public string TestMbtdEditPlace(string code, double x, double y)
        => mbtdEdit == null ? null : mbtdEdit.TestPlace(code, x, y);
    public bool TestMbtdEditUndo() => mbtdEdit != null && mbtdEdit.TestUndo();
    public double[] TestMbtdEditWallT(int side, double t) => mbtdEdit == null ? null : mbtdEdit.TestWallT(side, t);
    // placement note
    public string TestMbtdEditNote => mbtdEdit == null || mbtdEdit.Ops == null ? null : mbtdEdit.Ops.Note;
    // the editor window's own message line
    public string TestMbtdEditMsg => mbtdEdit == null ? null : mbtdEdit.FlashText;
    public void TestMbtdEditDraw() { if (mbtdEdit != null) mbtdEdit.DrawNow(); }
    public double[] TestMbtdEditGhost(string code, double x, double y, string png)
        => mbtdEdit == null ? null : mbtdEdit.TestGhost(code, x, y, png);
    public string TestMbtdEditThumbs() => mbtdEdit == null ? null : mbtdEdit.TestThumbs();
    public bool TestMbtdEditSnap(string png) => mbtdEdit != null && mbtdEdit.View.SavePng(png);

    // ---- test hooks: the furnishing picker as the designer drives it -----------
    public string TestMbtdFurnOpen(string cell, string gridPng)
        => mbtdEdit == null ? null : mbtdEdit.TestFurnOpen(cell, gridPng);
    public bool TestMbtdFurnShot(string png, int sub) => mbtdEdit != null && mbtdEdit.TestFurnShot(png, sub);
    public string TestMbtdFurnGhost(string png) => mbtdEdit == null ? null : mbtdEdit.TestFurnGhost(png);

    // ---- model space inside a paper viewport ---------------------------------
    public ACadSharp.Entities.Viewport ActiveVp => View == null || View.Paper == null ? null : View.Paper.Active;
    public bool InMspace => ActiveVp != null;

    void InitMspace()
    {
        // These hooks are set once; space requests from the controller are run through UiDo, and a
        // resize recomputes the model view only while inside a viewport.
        View.ViewChanged += OnViewChangedVp;
        View.FitOverride = FitLayout;
        View.DoubleClickHook = LayoutDoubleClick;
        View.ClickHook = LayoutClick;
        View.MspaceResized = () => { if (InMspace) ModelViewFromVp(); };
        Ctl.SpaceRequest += what => UiDo(() => OnSpaceRequest(what));
        Ctl.LayoutNow = () => CurLayout;
        Ctl.ViewportNow = () => ActiveVp;
        // UCS operations get the active viewport only when asked about the current document; any
        // other document gets null.
        UcsOps.MsViewport = d => Cur == null || Cur.Doc != d ? null : ActiveVp;
        // A layout switch to anything that is not paper space, null included, goes to model space.
        Ctl.LayoutSwitch = l => SetLayout(l != null && l.IsPaperSpace ? l : null);
        // Setting a viewport scale needs an active viewport; without one the request reports false
        // and nothing changes.
        Ctl.VpScaleRequest = n =>
        {
            ACadSharp.Entities.Viewport vp = ActiveVp;
            if (vp == null) return false;
            LayoutOps.SetScale(Ed, new[] { vp }, n);
            AfterVpEdit();
            return true;
        };
    }

    // viewport-scope status chip: a click opens the viewport menu, focus goes back to the command line
    Control BuildVpInfo()
    {
        vpInfo = new Button { FontSize = 11, Padding = new Avalonia.Thickness(8, 1, 8, 1),
            Margin = new Avalonia.Thickness(0, 0, 8, 0), MinHeight = 22, IsVisible = false,
            Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        // The chip is not focusable and hands focus back explicitly, so typing keeps going to the
        // command line after the menu.
        vpInfo.Click += (s, e) => { ShowVpMenu(); CmdBox.Focus(); };
        return vpInfo;
    }

    /// <summary>
    /// A layout counts as live only while it is still in Doc.Layouts and its block still belongs to
    /// Doc; RestoreSpace falls back to model space otherwise.
    /// </summary>
    bool LayoutAlive(ACadSharp.Objects.Layout l) => l != null && Doc != null && Doc.Layouts.Any(x => x == l)
        && l.AssociatedBlock != null && l.AssociatedBlock.Document == Doc;

    // remembers the view of the space on show (block being edited, paper layout or model)
    void SaveSpaceView(bool ignoreBlockEdit = false)
    {
        if (Cur == null || Doc == null || Ed == null) return;
        // The view is keyed by the block being edited (unless ignored), else by the current
        // layout's block, else by model space.
        object key = !ignoreBlockEdit && Ed.BlockEdit != null ? Ed.BlockEdit
            : CurLayout != null ? CurLayout.AssociatedBlock : Doc.ModelSpace;
        // Inside a viewport the outer paper view is saved, not the model view seen through it.
        ViewXf v = InMspace ? View.Paper.Pv : View.View;
        // Stored as centre x, centre y and K, and only when K and W are positive, so a collapsed
        // view never overwrites a good one.
        if (key != null && v.K > 0 && v.W > 0) Cur.Views[key] = new[] { v.Cx, v.Cy, v.K };
    }

    void ApplySpace(ACadSharp.Objects.Layout l, ACadSharp.Entities.Viewport vp, bool fit, bool inScript)
    {
        // Interactive switches and script-driven switches notify the controller through different
        // calls.
        if (!inScript) Ctl.SpaceChanged(); else Ctl.SpaceSwitched();
        CurLayout = l;
        Cur.Layout = l;
        // The active viewport is cleared first; EnterMspace sets it again only when the requested
        // viewport belongs to this layout.
        Cur.ActiveVp = null;
        double[] saved;
        if (l == null)
        {
            Ed.SetSpace(Doc.ModelSpace);
            View.Paper = null;
            Ctl.LightBg = false;
            Ctl.PaperMode = false;
            // The saved centre and K are reused unless a fit was asked for or nothing was saved
            // for model space.
            if (!fit && Cur.Views.TryGetValue(Doc.ModelSpace, out saved)) View.SetScene(Ed.Cs.Scene, saved[0], saved[1], saved[2]);
            else View.SetScene(Ed.Cs.Scene);
        }
        else
        {
            Ed.SetSpace(l.AssociatedBlock);
            PaperInfo paper = PaperInfo.Of(l, Ed.ModelCs, Ed.Cs);
            // Twist is reset on entering paper space, so a twist set inside a viewport does not
            // carry over to the sheet.
            View.TwistRad = 0;
            View.Paper = paper;
            Ctl.LightBg = true;
            Ctl.PaperMode = true;
            if (!fit && Cur.Views.TryGetValue(l.AssociatedBlock, out saved)) View.SetScene(Ed.Cs.Scene, saved[0], saved[1], saved[2]);
            else View.SetScene(Ed.Cs.Scene);
            // A viewport owned by another layout's block is ignored and the layout stays in paper
            // space.
            if (vp != null && (object)vp.Owner == l.AssociatedBlock) EnterMspace(vp, inScript, true);
        }
        // Tabs, the viewport chip and the plan are refreshed after every switch, whichever branch
        // ran.
        RefreshLayoutTabs();
        UpdateVpInfo();
        ApplyPlan();
    }

    void RestoreSpace(bool fit)
    {
        // A block being edited in this document takes precedence over layouts and is restored on
        // its own path.
        if (Ed != null && Ed.BlockEdit != null && Ed.BlockEdit.Document == Doc) { ApplyBlockEdit(fit); return; }
        ACadSharp.Objects.Layout l = Cur.Layout;
        // A layout that is no longer live falls back to model space, and its remembered viewport
        // is then dropped as well.
        if (l != null && !LayoutAlive(l)) l = null;
        ApplySpace(l, l != null ? Cur.ActiveVp : null, fit, false);
    }
}
