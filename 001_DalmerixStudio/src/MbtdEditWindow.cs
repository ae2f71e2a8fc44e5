/*
 * Runs a drag-and-drop layout editor made of a floor picker, a catalogue picker, a furniture
 * picker, the drawing view and a message line, all working on one EditOps that holds the layout
 * and its built plan. Pickers, keys and test hooks set the floor, selection or pending-placement
 * fields and then call After. After updates the message line, runs Publish and repaints the view.
 * Publish hands the layout and plan to PlanState, records the layout for undo, fires PlanState
 * and, when an autosave path was given, writes the saved layout there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>Cửa sổ sửa bố trí kéo thả: chọn tầng, chọn phòng / cửa mở để đặt, khung vẽ MbtdEditView
    /// và dòng báo. Mỗi lần sửa xong bố trí được đưa về PlanState và tự lưu.</summary>
    public sealed partial class MbtdEditWindow : Window
    {
        public readonly EditOps Ops;
        /// <summary>
        /// Index of the floor being edited; Floors pulls it back into range when floors disappear.
        /// </summary>
        public int K;
        public PgBox Sel;
        public PgFreeOpen OpenU;
        public PgFurn FurnSel;
        /// <summary>
        /// FurnPend and Pend are what the next click places: a furniture piece or a catalogue code.
        /// Each picker sets one and clears the other.
        /// </summary>
        public PgFurnItem FurnPend;
        public string Pend;
        readonly string autoPath;
        readonly Action onView;
        readonly MbtdEditView view;
        readonly ComboBox floor = new ComboBox { MinWidth = 90 };
        readonly TextBlock msg = DlgUi.Note("");
        /// <summary>
        /// While set, After leaves this text in the message line instead of the edit note;
        /// ClearFlash stops it holding without changing the shown text.
        /// </summary>
        string flash;

        public MbtdEditWindow(PgFree e, string autoPath, Action onView)
        {
            this.autoPath = autoPath; this.onView = onView;
            Ops = new EditOps(e);
            Title = Lang.T("Tự bố trí (kéo thả)");
            view = new MbtdEditView(this);
            // thêm: phòng / thang / cửa mở chọn từ danh mục của bộ dựng; bấm lên khung vẽ để đặt
            var codes = PlanGen.FreeModules.Concat(PlanGen.FreeOpenModules).ToList();
            // Each row's first field is the code placed, and the list index matches codes, so
            // SelectedIndex maps straight back to its row.
            var add = new ComboBox { MinWidth = 180, PlaceholderText = Lang.T("Thêm…"), ItemsSource = codes.Select(CatalogItem).ToList() };
            add.SelectionChanged += (s, a) =>
            {
                if (add.SelectedIndex < 0) return;
                // Resetting to -1 re-enters this handler, where the guard above returns; it also
                // lets the same entry be picked again.
                Pend = codes[add.SelectedIndex][0]; FurnPend = null; add.SelectedIndex = -1; view.Focus(); After();
            };
            // A floor change drops every selection, since they belong to the old floor. Picking
            // the current floor does nothing, so Floors writing SelectedIndex = K leaves the
            // selections alone.
            floor.SelectionChanged += (s, a) => { if (floor.SelectedIndex >= 0 && floor.SelectedIndex != K) { K = floor.SelectedIndex; Sel = null; OpenU = null; FurnSel = null; After(); } };
            var ve = DlgUi.Btn(Lang.T("Vẽ ra bản vẽ"), true);
            ve.Click += (s, a) => onView?.Invoke();
            var close = DlgUi.Btn(Lang.T("Đóng"), cancel: true);
            close.Click += (s, a) => Close();
            var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            top.Children.Add(DlgUi.Label(Lang.T("Tầng")));
            top.Children.Add(floor);
            top.Children.Add(add);
            top.Children.Add(FurnPicker());
            var body = new DockPanel();
            DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(msg, Dock.Bottom);
            body.Children.Add(top); body.Children.Add(msg); body.Children.Add(view);
            Content = DlgUi.Shell(body, DlgUi.Bar(ve, close), false);
            DlgUi.Resizable(this, 900, 680, 520, 400);
            KeyDown += (s, a) => { if (a.Key == Key.Escape) { EscapeKey(); a.Handled = true; } };
            // Fill the floor list, then publish the starting layout so PlanState, the undo record
            // and the autosave hold it as soon as the window opens.
            Floors();
            Publish();
        }

        public static bool IsOpenCode(string code) => PlanGen.FreeOpenModules.Any(q => q[0] == code);
        /// <summary>Cửa mở trên mặt bằng đã dựng ứng với cửa tự do đang chọn.</summary>
        public PgOpen Open => OpenU == null || Ops.P == null || K >= Ops.P.Floors.Count ? null
            : Ops.P.Floors[K].Opens.FirstOrDefault(o => Ops.Tagged(K, o) == OpenU);

        public void Flash(string s) { flash = s; msg.Text = s; }
        public void ClearFlash() { flash = null; }
        public void EscapeKey() { Pend = null; FurnPend = null; Sel = null; OpenU = null; FurnSel = null; After(); }

        /// <summary>Sau mỗi thao tác: đưa bố trí về PlanState, tự lưu, vẽ lại.</summary>
        public void After()
        {
            // Outside a flash, the message line follows the edit note from EditOps, or empty text
            // when there is none.
            if (flash == null) msg.Text = Lang.T(Ops.Note ?? "");
            Publish();
            view.InvalidateVisual();
        }
        void Publish()
        {
            PlanState.Editing = true; PlanState.Edit = Ops.E; PlanState.EditPlan = Ops.P;
            // Remember compares the saved text with the last one, so publishes that change only
            // the selection add no undo step.
            Remember();
            PlanState.Fire();
            // A failed autosave is only logged, so editing carries on.
            try { if (autoPath != null) File.WriteAllText(autoPath, PlanStore.Save(Ops.E, null), System.Text.Encoding.UTF8); }
            catch (Exception ex) { RibbonUi.Log("MBTD tu luu: " + ex.Message); }
        }
        void Floors()
        {
            floor.ItemsSource = Enumerable.Range(1, Ops.E.Floors.Count).Select(i => Lang.T("Tầng") + " " + i).ToList();
            // After floors are removed, K falls back to the last floor, or 0 when none remain; for
            // example, K = 3 with two floors becomes 1.
            if (K >= Ops.E.Floors.Count) K = Math.Max(0, Ops.E.Floors.Count - 1);
            floor.SelectedIndex = K;
        }
        /// <summary>Thông số đổi mà lô và số tầng vẫn hợp: dựng lại trên bố trí đang sửa.</summary>
        public void Refit()
        {
            PlanGen.FreeRefit(Ops.E);
            Ops.Build(); Floors(); After();
        }

        /// <summary>
        /// Returns the piece's footprint {x0, y0, x1, y1}, centred where PlanFurn.Place puts it
        /// inside the room bounds from Ops.Room. For example, a centre at (5, 4) with w 2 and d 1
        /// gives {4, 3.5, 6, 4.5}.
        /// </summary>
        public double[] FurnRect(int k, PgBox b, PgFurn f, out int ang, out double cx, out double cy)
        {
            double x0, y0, x1, y1, w, d;
            Ops.Room(k, b, out x0, out y0, out x1, out y1);
            PlanFurn.Place(f, x0, y0, x1, y1, out cx, out cy, out ang, out w, out d);
            return new[] { cx - w / 2, cy - d / 2, cx + w / 2, cy + d / 2 };
        }
        public PgFurn FurnAt(int k, double x, double y)
        {
            // Walks rooms and pieces in list order and returns the first footprint containing (x,
            // y), edges included; a bad floor or a miss gives null.
            if (k < 0 || k >= Ops.E.Floors.Count) return null;
            foreach (var b in Ops.E.Floors[k].Boxes)
                foreach (var f in b.Furn)
                {
                    var r = FurnRect(k, b, f, out _, out _, out _);
                    if (x >= r[0] && x <= r[2] && y >= r[1] && y <= r[3]) return f;
                }
            return null;
        }
        public string Describe()
        {
            // Priority is furniture, then opening, then room, matching which selection is most
            // specific.
            if (FurnSel != null) return Lang.T(FurnSel.Label ?? FurnSel.Type ?? "");
            if (OpenU != null) return Lang.T(PlanGen.FreeName(OpenU.Kind)) + " " + EditOps.M2(OpenU.Width) + " m";
            if (Sel != null) return Lang.T(Sel.Name ?? PlanGen.FreeName(Sel.Kind)) + " " + EditOps.M2(Sel.X1 - Sel.X0) + " × " + EditOps.M2(Sel.Y1 - Sel.Y0) + " m";
            return null;
        }

        // ---- test hooks ----
        internal int TestRooms(int k) => k < 0 ? Ops.E.Floors.Sum(f => f.Boxes.Count) : k < Ops.E.Floors.Count ? Ops.E.Floors[k].Boxes.Count : -1;
        internal void TestSetFloor(int k) { if (k >= 0 && k < Ops.E.Floors.Count) floor.SelectedIndex = k; }
        internal string TestSelect(int i)
        {
            var bs = Ops.E.Floors[K].Boxes;
            // An out-of-range index clears the room selection; the opening and furniture
            // selections are always cleared.
            Sel = i >= 0 && i < bs.Count ? bs[i] : null; OpenU = null; FurnSel = null;
            return Describe();
        }
        internal double[] TestBox(int i) { var bs = Ops.E.Floors[K].Boxes; return i >= 0 && i < bs.Count ? new[] { bs[i].X0, bs[i].Y0, bs[i].X1, bs[i].Y1 } : null; }
        internal string TestMove(double dx, double dy)
        {
            if (Sel == null) return null;
            // ClearFlash comes first, so the move's note replaces any flash once After runs.
            ClearFlash(); Ops.Move(K, Sel, K, dx, dy, view.Tol); After();
            return Ops.Note;
        }
        internal string TestClick(double x, double y) => view.TestClick(x, y);
        internal string TestDrag(double x0, double y0, double x1, double y1) => view.TestDrag(x0, y0, x1, y1);
    }
}
