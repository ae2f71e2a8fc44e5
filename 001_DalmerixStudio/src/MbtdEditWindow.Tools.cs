using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio
{
    // The editor's drawing view and message line, the catalogue rows with their pictures, the
    // furniture picker, undo of the layout, and the test hooks that place, ghost, thicken walls and
    // pick furniture like the designer does.
    public sealed partial class MbtdEditWindow
    {
        readonly List<PgFree> undo = new List<PgFree>();
        string lastText;
        PgFree lastE;
        List<PgFurnItem> furnList;

        public MbtdEditView View => view;
        /// <summary>The editor window's own message line.</summary>
        public string FlashText => msg.Text;
        /// <summary>Draws the layout being edited onto the drawing, as the "Vẽ ra bản vẽ" button does.</summary>
        public void DrawNow() => onView?.Invoke();

        // a catalogue entry: its picture (room to size, stair, opening) and its name
        static Control CatalogItem(string[] q)
        {
            var bm = IsOpenCode(q[0]) ? MbtdThumbs.Opening(q[0]) : q[2] == "0" ? MbtdThumbs.Stair(q[0])
                : MbtdThumbs.Room(q[0], double.Parse(q[2], CultureInfo.InvariantCulture), double.Parse(q[3], CultureInfo.InvariantCulture));
            return Row(MbtdThumbs.ImageOf(bm, 40, 30), q[1]);
        }

        static Control Row(Image img, string text)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (img != null) row.Children.Add(img);
            row.Children.Add(new TextBlock { Text = Lang.T(text ?? ""), VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        // the furniture of the catalogue; the piece picked is placed with the next click in a room
        ComboBox FurnPicker()
        {
            var box = new ComboBox { MinWidth = 160, PlaceholderText = Lang.T("Nội thất…") };
            box.DropDownOpened += (s, a) =>
            {
                furnList = FurnCatalog.Items(Sel?.Kind);
                box.ItemsSource = furnList.Select(it => Row(MbtdThumbs.ImageOf(MbtdThumbs.Furn(it, Sel?.Kind), 34, 26), it.Label ?? it.Type)).ToList();
            };
            box.SelectionChanged += (s, a) =>
            {
                if (box.SelectedIndex < 0 || furnList == null || box.SelectedIndex >= furnList.Count) return;
                FurnPend = furnList[box.SelectedIndex]; Pend = null; box.SelectedIndex = -1; view.Focus(); After();
            };
            return box;
        }

        // each changed layout is kept, so an edit can be taken back
        void Remember()
        {
            string t = PlanStore.Save(Ops.E, null);
            if (t == lastText) return;
            if (lastE != null) undo.Add(lastE);
            lastText = t; lastE = Ops.E.Clone();
        }

        internal string TestPlace(string code, double x, double y)
        {
            Pend = code; FurnPend = null;
            return view.TestClick(x, y);
        }

        /// <summary>Puts the layout back as it stood before the last edit; false when there is none.</summary>
        internal bool TestUndo()
        {
            if (undo.Count == 0) return false;
            var s = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            Ops.E.Floors = s.Floors; Ops.E.Next = s.Next; Ops.E.Grid = s.Grid; Ops.E.Cuts = s.Cuts;
            lastText = null; lastE = null;
            Sel = null; OpenU = null; FurnSel = null;
            Ops.Build(); Floors(); After();
            return true;
        }

        /// <summary>Sets the wall on one side of the selected room (0 left, 1 right, 2 bottom, 3 top)
        /// to thickness t; returns the built wall {x0, y0, x1, y1, t}, null without a room.</summary>
        internal double[] TestWallT(int side, double t)
        {
            if (Sel == null || side < 0 || side > 3) return null;
            var b = Sel;
            var w = side == 0 ? new PgWallT { X0 = b.X0, Y0 = b.Y0, X1 = b.X0, Y1 = b.Y1 }
                : side == 1 ? new PgWallT { X0 = b.X1, Y0 = b.Y0, X1 = b.X1, Y1 = b.Y1 }
                : side == 2 ? new PgWallT { X0 = b.X0, Y0 = b.Y0, X1 = b.X1, Y1 = b.Y0 }
                : new PgWallT { X0 = b.X0, Y0 = b.Y1, X1 = b.X1, Y1 = b.Y1 };
            w.T = t;
            Ops.E.Floors[K].Walls.Add(w);
            Ops.Build(); After();
            var q = Ops.P == null ? null : PlanGen.FreeWallAt(Ops.P.Floors[K], (w.X0 + w.X1) / 2, (w.Y0 + w.Y1) / 2, 1, out _, out _);
            return q == null ? null : new[] { q.X0, q.Y0, q.X1, q.Y1, q.T };
        }

        /// <summary>The placement preview of code at (x, y), saved to png when one is given.</summary>
        internal double[] TestGhost(string code, double x, double y, string png)
        {
            Pend = code; FurnPend = null;
            var r = view.TestHover(x, y);
            if (png != null) view.SavePng(png);
            return r;
        }

        /// <summary>Renders every catalogue thumbnail; returns "made/total" and the codes that failed.</summary>
        internal string TestThumbs()
        {
            var bad = new List<string>();
            foreach (var m in PlanGen.FreeModules.Concat(PlanGen.FreeOpenModules))
                if (CatalogItem(m) is Panel row && !row.Children.OfType<Image>().Any()) bad.Add(m[0]);
            int total = PlanGen.FreeModules.Length + PlanGen.FreeOpenModules.Length;
            return (total - bad.Count) + "/" + total + (bad.Count > 0 ? " " + string.Join(",", bad) : "");
        }

        /// <summary>Lists the furniture offered for a room kind and saves their thumbnails as one grid
        /// picture; returns the labels, one a line, or null when the catalogue has none.</summary>
        internal string TestFurnOpen(string cell, string gridPng)
        {
            furnList = FurnCatalog.Items(cell);
            if (furnList.Count == 0) return null;
            if (gridPng != null)
            {
                var shots = furnList.Select(it => MbtdThumbs.Furn(it, cell)).ToList();
                int cols = Math.Min(6, shots.Count), rows = (shots.Count + cols - 1) / cols;
                File.WriteAllBytes(gridPng, MbtdThumbArt.Png(cols * 34, rows * 26, 2f, (g, pw, ph) =>
                {
                    for (int i = 0; i < furnList.Count; i++)
                    {
                        g.Save();
                        g.Translate(i % cols * 68, i / cols * 52);
                        MbtdThumbArt.Furn(g, 68, 52, 2f, furnList[i], cell);
                        g.Restore();
                    }
                }));
            }
            return string.Join("\n", furnList.Select(it => Lang.T(it.Label ?? it.Type ?? "")));
        }

        /// <summary>Picks item sub of the list TestFurnOpen gave as the piece to place and saves its thumbnail.</summary>
        internal bool TestFurnShot(string png, int sub)
        {
            if (furnList == null || sub < 0 || sub >= furnList.Count) return false;
            FurnPend = furnList[sub]; Pend = null;
            var bm = MbtdThumbs.Furn(FurnPend, null);
            if (bm == null) return false;
            bm.Save(png);
            return true;
        }

        /// <summary>The preview of the picked piece under the middle of the selected room (or of the
        /// first room), saved to png; returns the placement note, null when nothing is picked.</summary>
        internal string TestFurnGhost(string png)
        {
            if (FurnPend == null || Ops.E.Floors.Count <= K) return null;
            var b = Sel ?? Ops.E.Floors[K].Boxes.FirstOrDefault(q => !q.IsStair);
            if (b == null) return null;
            var r = view.TestHover((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2);
            if (png != null) view.SavePng(png);
            return r == null ? Lang.T("Bấm vào trong phòng đặt được") : EditOps.M2(r[2] - r[0]) + " × " + EditOps.M2(r[3] - r[1]) + " m";
        }
    }
}
