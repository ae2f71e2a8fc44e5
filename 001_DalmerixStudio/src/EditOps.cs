/*
 * Edits a free-form floor layout E in response to drag-and-drop actions and keeps P, a plan built
 * from E, in step with it. Preview ("ghost") methods either work on a clone or only read E and P.
 * Commit methods change E, call Build again and set Note to a message for the user. Openings are
 * hit-tested on the built plan P and linked back to their free counterpart in E through Tag, which
 * MoveOpen needs.
 */
using System;
using System.Globalization;
using System.Linq;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>Thao tác sửa bố trí kéo thả: mỗi lệnh sửa E qua phần sửa tự do của PlanGen, dựng lại P và ghi Note.</summary>
    public sealed class EditOps
    {
        /// <summary>
        /// The reference cannot change, but every commit method changes the contents of E in place.
        /// </summary>
        public readonly PgFree E;
        /// <summary>
        /// Only Build assigns P, so any method that reads P sees the plan from the most recent
        /// Build.
        /// </summary>
        public PgPlan P;
        public string Note;
        /// <summary>
        /// Builds at once so that P exists before the first hit test.
        /// </summary>
        public EditOps(PgFree e) { E = e; Build(); }

        public void Build() { P = PlanGen.FreeBuild(E); }
        /// <summary>
        /// Converts millimetres to metres with at most two decimals using the invariant culture,
        /// e.g. 2450 becomes "2.45" and 3000 becomes "3".
        /// </summary>
        public static string M2(double mm) => (mm / 1000).ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Field 0 of a module row is its code. OpenWidth reads field 3 and AddOpen reads field 2
        /// as Kind.
        /// </summary>
        static string[] OpenModule(string code) => PlanGen.FreeOpenModules.FirstOrDefault(q => q[0] == code);
        public static double OpenWidth(string code) => double.Parse(OpenModule(code)[3], CultureInfo.InvariantCulture);

        // ô trong của phòng (đã trừ tường)
        public void Room(int k, PgBox b, out double x0, out double y0, out double x1, out double y1) => PlanGen.FreeInner(b, E.O, out x0, out y0, out x1, out y1);
        // phòng nằm dưới điểm nhận được món loại type; phòng nhỏ nhất thắng
        public PgBox RoomFor(int k, double x, double y, string type)
            => E.Floors[k].Boxes.Where(b => !b.IsStair && x >= b.X0 && x <= b.X1 && y >= b.Y0 && y <= b.Y1)
                .OrderBy(b => (b.X1 - b.X0) * (b.Y1 - b.Y0)).FirstOrDefault();

        /// <summary>
        /// Runs FreeAdd on a clone so that E stays unchanged, and returns the would-be box as x0,
        /// y0, x1, y1, or null if the add is refused.
        /// </summary>
        public double[] AddGhost(int k, string code, double x, double y)
        {
            var b = PlanGen.FreeAdd(E.Clone(), k, code, x, y);
            return b == null ? null : new[] { b.X0, b.Y0, b.X1, b.Y1 };
        }
        public PgBox Add(int k, string code, double x, double y)
        {
            var b = PlanGen.FreeAdd(E, k, code, x, y);
            // On refusal, Note takes PlanGen's reason and P is not rebuilt.
            if (b == null) { Note = PlanGen.FreeAddWhy; return null; }
            Build(); Note = "Đã thêm " + PlanGen.FreeName(code) + ".";
            return b;
        }
        // khung đích khi kéo: dời cả khung (move) hoặc một cạnh (edge), trong giới hạn
        public void Target(int k, PgBox b, double dx, double dy, double x, double y, bool move, int edge, double tol,
            ref double x0, ref double y0, ref double x1, ref double y1)
        {
            // A move shifts all four sides by dx and dy and skips FreeLimit, e.g. X 0..3000 with
            // dx 500 gives 500..3500. Edge bits choose the sides that follow the pointer: 1 is x0,
            // 2 is x1, 4 is y0 and 8 is y1, so edge 5 drags a corner.
            x0 = b.X0; y0 = b.Y0; x1 = b.X1; y1 = b.Y1;
            if (move) { x0 += dx; x1 += dx; y0 += dy; y1 += dy; return; }
            if ((edge & 1) != 0) x0 = x; if ((edge & 2) != 0) x1 = x;
            if ((edge & 4) != 0) y0 = y; if ((edge & 8) != 0) y1 = y;
            PlanGen.FreeLimit(E, k, b, edge, ref x0, ref y0, ref x1, ref y1);
        }
        public void Move(int k, PgBox b, int k2, double dx, double dy, double tol)
        {
            // A pinned room is left untouched and only the note is set.
            if (b.Lock) { Note = "Phòng đang ghim."; return; }
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            // Pointer and edge are passed as zero because the move branch ignores them.
            Target(k, b, dx, dy, 0, 0, true, 0, tol, ref x0, ref y0, ref x1, ref y1);
            Set(k, b, x0, y0, x1, y1, tol, "Đã dời phòng.");
        }
        public void Resize(int k, PgBox b, int edge, double x, double y, double tol)
        {
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            Target(k, b, 0, 0, x, y, false, edge, tol, ref x0, ref y0, ref x1, ref y1);
            Set(k, b, x0, y0, x1, y1, tol, "Đã đổi cỡ phòng.");
        }
        void Set(int k, PgBox b, double x0, double y0, double x1, double y1, double tol, string note)
        {
            // Steps run in this order: clamp to E.O, snap, resolve against neighbours, then
            // settle. The note depends on FreeSettle's result, and P is rebuilt in either case.
            b.X0 = x0; b.Y0 = y0; b.X1 = x1; b.Y1 = y1;
            PlanGen.FreeClamp(b, E.O);
            PlanGen.FreeSnapNew(E, k, b, tol);
            PlanGen.FreeResolve(E, k, b, 1);
            Note = PlanGen.FreeSettle(E, k, b, true) ? note : "Phòng chồng lên phòng bên cạnh.";
            Build();
        }

        // cửa mở dưới điểm trên mặt bằng đã dựng; Tag là cửa tự do tương ứng (nếu có)
        public PgOpen OpenAt(int k, double x, double y, double tol)
        {
            if (P == null || k < 0 || k >= P.Floors.Count) return null;
            // A hit must lie within half the width plus tol along the wall and within tol across
            // it. For example, an AlongX opening at X=1000 with width 900 and tol 50 accepts x
            // from 500 to 1500. The nearest centre by Manhattan distance wins.
            var q = P.Floors[k].Opens.Where(o => Math.Abs(o.AlongX ? x - o.X : y - o.Y) <= o.Width / 2 + tol && Math.Abs(o.AlongX ? y - o.Y : x - o.X) <= tol)
                .OrderBy(o => Math.Abs(o.X - x) + Math.Abs(o.Y - y)).FirstOrDefault();
            // Tagging the hit lets MoveOpen find the free opening behind it.
            if (q != null) Tagged(k, q);
            return q;
        }
        // cửa tự do có tâm trùng cửa đã dựng q; gắn vào q.Tag
        internal PgFreeOpen Tagged(int k, PgOpen q)
        {
            // Matches on the same axis with both centre coordinates less than 1 apart. Tag is null
            // when nothing matches.
            var f = E.Floors[k].Opens.FirstOrDefault(o => o.AlongX == q.AlongX && Math.Abs(o.X - q.X) < 1 && Math.Abs(o.Y - q.Y) < 1);
            q.Tag = f;
            return f;
        }
        public bool OpenGhost(int k, double x, double y, string code, double tol, ref double cx, ref double cy, ref bool ax, ref double w, ref double t)
        {
            if (P == null || k < 0 || k >= P.Floors.Count) return false;
            // FreeWallAt snaps the point onto a wall in the built plan and returns the centre
            // through cx and cy.
            var wl = PlanGen.FreeWallAt(P.Floors[k], x, y, tol, out cx, out cy);
            if (wl == null) return false;
            ax = wl.AlongX; w = OpenWidth(code); t = wl.T;
            return true;
        }
        public PgFreeOpen AddOpen(int k, double x, double y, string code, double tol)
        {
            // Reuses OpenGhost so that placement finds the same wall and width as the preview.
            double cx = 0, cy = 0, w = 0, t = 0; bool ax = false;
            if (!OpenGhost(k, x, y, code, tol, ref cx, ref cy, ref ax, ref w, ref t)) { Note = "Bấm lên tường để đặt " + PlanGen.FreeName(code) + "."; return null; }
            var o = new PgFreeOpen { Kind = OpenModule(code)[2], AlongX = ax, Width = w, Leaves = PlanGen.OpenModuleLeaves(code), X = cx, Y = cy };
            string model = PlanGen.OpenModuleModel(code);
            // Model is assigned only when the module has a non-empty one.
            if (!string.IsNullOrEmpty(model)) o.Model = model;
            E.Floors[k].Opens.Add(o);
            // Fits the opening against P as it stood before this opening existed, then rebuilds.
            PlanGen.FreeOpenFit(P.Floors[k], o);
            Build(); Note = "Đã đặt " + PlanGen.FreeName(code) + ".";
            return o;
        }
        public PgFreeOpen MoveOpen(int k, PgOpen q, int k2, double x, double y, double tol)
        {
            // Only openings whose Tag holds a free opening, as set by OpenAt, can be moved.
            if (q.Tag is not PgFreeOpen o) { Note = "Chỉ dời được cửa tự đặt."; return null; }
            double cx = x, cy = y;
            var wl = PlanGen.FreeWallAt(P.Floors[k2], x, y, tol, out cx, out cy);
            if (wl == null) { Note = "Thả cửa lên tường."; return null; }
            // A clone goes onto floor k2 with its axis taken from the new wall, and the original
            // is removed from floor k.
            var n = o.Clone(); n.X = cx; n.Y = cy; n.AlongX = wl.AlongX;
            E.Floors[k].Opens.Remove(o); E.Floors[k2].Opens.Add(n);
            PlanGen.FreeOpenFit(P.Floors[k2], n);
            Build(); Note = "Đã dời cửa.";
            return n;
        }

        // món đặt tại điểm trong phòng: ghim mép tường gần nhất
        PgFurn Placed(int k, PgBox b, PgFurn f, double x, double y, out double cx, out double cy, out int rot, out double[] r)
        {
            double x0, y0, x1, y1, w, d;
            Room(k, b, out x0, out y0, out x1, out y1);
            // The snap reach is the depth limited to 600..1200, e.g. D 450 gives 600 and D 2000
            // gives 1200.
            PlanFurn.SnapAt(f, x0, y0, x1, y1, x, y, Math.Max(600, Math.Min(f.D, 1200)));
            PlanFurn.Place(f, x0, y0, x1, y1, out cx, out cy, out rot, out w, out d);
            // The rectangle is built around the placed centre using the w and d returned by Place.
            r = new[] { cx - w / 2, cy - d / 2, cx + w / 2, cy + d / 2 };
            return f;
        }
        /// <summary>
        /// Builds a new PgFurn from the catalogue item's fields.
        /// </summary>
        static PgFurn From(PgFurnItem it) => new PgFurn { Type = it.Type, Name = it.Name, Label = it.Label, File = it.File, Block = it.Block, State = it.State, Props = it.Props, W = it.W, D = it.D, Tpl = it.Tpl };
        /// <summary>
        /// E is not changed, and the returned object is the placed preview.
        /// </summary>
        public PgFurn FurnItemGhost(int k, PgFurnItem it, double x, double y, ref double cx, ref double cy, ref int rot, ref double[] rect)
        {
            var b = RoomFor(k, x, y, it.Type);
            if (b == null) return null;
            return Placed(k, b, From(it), x, y, out cx, out cy, out rot, out rect);
        }
        public double[] FurnGhost(int k, PgFurn f, double x, double y)
        {
            var b = RoomFor(k, x, y, f.Type);
            if (b == null) return null;
            // Works on a clone so that f keeps its position during the preview.
            Placed(k, b, f.Clone(), x, y, out _, out _, out _, out double[] r);
            return r;
        }
        public PgFurn AddFurn(int k, PgBox b, PgFurnItem it, double x, double y)
        {
            // The room comes from the caller here, not from RoomFor.
            var f = Placed(k, b, From(it), x, y, out _, out _, out _, out _);
            b.Furn.Add(f);
            Build(); Note = "Đã đặt " + (it.Label ?? it.Type) + ".";
            return f;
        }
        public PgFurn MoveFurn(int k, PgFurn f, double x, double y, bool keep)
        {
            var b = RoomFor(k, x, y, f.Type);
            if (b == null) { Note = "Thả vào trong phòng."; return null; }
            // Removes f from every box on the floor before adding a placed clone, so callers must
            // use the returned object.
            foreach (var o in E.Floors[k].Boxes) o.Furn.Remove(f);
            var n = f.Clone();
            Placed(k, b, n, x, y, out _, out _, out _, out _);
            b.Furn.Add(n);
            Build(); Note = "Đã dời " + (f.Label ?? f.Type) + ".";
            return n;
        }
    }
}
