using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TorvoLia
{
    /// <summary>Trạng thái Mặt bằng tự động (MBTD) dùng chung giữa cửa sổ, lệnh và liên kết: thông số
    /// <see cref="Opt"/>, các phương án máy, phương án đang chọn, bố trí kéo thả đang sửa và khu đất.
    /// Thông số và các cờ hiển thị được nhớ qua <see cref="UiMem"/>.</summary>
    public static class PlanState
    {
        public static PgOpt Opt;
        public static List<PgPlan> Plans = new List<PgPlan>();
        public static int Index;
        /// <summary>Lý do khi không có phương án.</summary>
        public static string Why;
        /// <summary>Đang tính phương án ở luồng nền.</summary>
        public static bool Busy;
        /// <summary>Đếm số lần thông số được thay từ ngoài (cửa sổ dựng lại ô nhập khi số này đổi).</summary>
        public static int OptGen;

        // Bố trí kéo thả đang sửa; EditSig là chữ ký lô/số tầng lúc bắt đầu, EditOpt0 thông số lúc đó.
        public static bool Editing;
        public static PgFree Edit;
        public static PgPlan EditPlan;
        public static string EditSig;
        public static PgOpt EditOpt0;

        // Khu đất: gốc O và hướng mặt tiền U trong bản vẽ, đa giác lô (null = chữ nhật W × D).
        public static bool HasLot;
        public static double Ox, Oy, Ux = 1, Uy;
        public static List<double[]> LotPoly;
        public static string LotInfo;

        /// <summary>Mặt bằng AI đã đăng ký (đã qua kiểm).</summary>
        public static readonly List<Dictionary<string, object>> Layouts = new List<Dictionary<string, object>>();

        /// <summary>Chuyển việc về luồng giao diện; null = chạy ngay.</summary>
        public static Action<Action> Post;
        public static event Action Changed, EditReset, EditRefresh, FlagChanged;

        static int regen;
        const string OptKey = "mbtd_opt";

        /// <summary>Phương án đang xem: bố trí đang sửa, hoặc phương án máy đang chọn.</summary>
        public static PgPlan Current => Editing && EditPlan != null ? EditPlan : Proposal;
        /// <summary>Phương án máy đang chọn (không kể bố trí đang sửa).</summary>
        public static PgPlan Proposal => Index >= 0 && Index < Plans.Count ? Plans[Index] : null;

        /// <summary>Đọc thông số đã nhớ của máy này (một lần).</summary>
        public static void Load()
        {
            if (Opt == null) Opt = PgOpt.Parse(UiMem.Get(OptKey), PgOpt.Typical(3, true));
        }
        public static void Save() { if (Opt != null) UiMem.Set(OptKey, Opt.Save()); }

        /// <summary>Chữ ký khu đất và số tầng: đổi thì bố trí kéo thả cũ không còn hợp.</summary>
        public static string Sig(PgOpt o)
        {
            var S = CultureInfo.InvariantCulture;
            return o == null ? "" : string.Join("|", o.W.ToString(S), o.D.ToString(S), o.Front.ToString(S), o.Rear.ToString(S), o.House, o.Side.ToString(S), o.Levels.Count);
        }

        public static bool Flag(string k) => UiMem.Get("mbtd_" + k) != "0";
        public static void SetFlag(string k, bool on) { UiMem.Set("mbtd_" + k, on ? "1" : "0"); FlagChanged?.Invoke(); }

        public static int CutN { get => Num("mbtd_cutn", 2); set => UiMem.Set("mbtd_cutn", value.ToString(CultureInfo.InvariantCulture)); }
        public static int ElevN { get => Num("mbtd_elevn", 1); set => UiMem.Set("mbtd_elevn", value.ToString(CultureInfo.InvariantCulture)); }
        /// <summary>Đường cắt tự đặt (danh sách mbtd_cutlist) thay cho đường cắt máy gợi ý.</summary>
        public static bool CutCustom { get => UiMem.Get("mbtd_cutmode") == "1"; set => UiMem.Set("mbtd_cutmode", value ? "1" : "0"); }
        static int Num(string k, int def) => int.TryParse(UiMem.Get(k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : def;

        /// <summary>Các đường cắt của phương án: danh sách tự đặt, hoặc <see cref="CutN"/> đường máy gợi ý.</summary>
        public static List<PgCut> CutsFor(PgPlan p) => CutCustom ? PlanGen.CutsParse(UiMem.Get("mbtd_cutlist")) : PlanGen.AutoCuts(p, CutN);

        public static void Fire() => Changed?.Invoke();

        /// <summary>Sang phương án kế (d = ±1), vòng quanh.</summary>
        public static void Step(int d)
        {
            int n = Plans.Count;
            if (n == 0) return;
            Index = ((Index + d) % n + n) % n;
            Fire();
        }

        /// <summary>Tính lại phương án ngay trên luồng này.</summary>
        public static void RegenerateNow()
        {
            Load();
            regen++;
            Take(Generate(Opt, out var why), why);
        }

        /// <summary>Tính lại phương án ở luồng nền; lần gọi mới hơn thay kết quả lần cũ. <paramref name="done"/> chạy khi xong.</summary>
        public static void Regenerate(Action done)
        {
            Load();
            int my = ++regen;
            var o = Opt.Clone();
            Busy = true;
            Fire();
            Task.Run(() =>
            {
                List<PgPlan> ps; string why;
                try { ps = Generate(o, out why); } catch (Exception ex) { ps = new List<PgPlan>(); why = ex.Message; }
                (Post ?? (a => a()))(() =>
                {
                    if (my != regen) return;
                    Take(ps, why);
                    done?.Invoke();
                });
            });
        }

        static List<PgPlan> Generate(PgOpt o, out string why)
        {
            var ps = PlanGen.Generate(o);
            why = ps.Count > 0 ? null : !string.IsNullOrEmpty(PlanGen.LastWhy) ? PlanGen.LastWhy : !string.IsNullOrEmpty(PlanGen.TypoWhy) ? PlanGen.TypoWhy : "Chưa có phương án.";
            return ps;
        }

        static void Take(List<PgPlan> ps, string why)
        {
            Busy = false;
            Plans = ps;
            Why = why;
            if (Index >= Plans.Count || Index < 0) Index = 0;
            // A new lot or storey count makes the drag layout invalid; otherwise it only refits.
            if (Edit != null && EditSig != null && EditSig != Sig(Opt))
            {
                Editing = false; Edit = null; EditPlan = null; EditSig = null; EditOpt0 = null;
                EditReset?.Invoke();
            }
            else if (Edit != null) EditRefresh?.Invoke();
            Fire();
        }

        /// <summary>Phương án có thang và WC nằm trong lô lên trước (thứ tự cũ giữ nguyên giữa các phương án cùng hạng).</summary>
        public static List<PgPlan> LotSort(List<PgPlan> ps)
        {
            var L = LotPoly;
            if (L == null || ps == null) return ps;
            int Out(PgPlan p) => p.Floors.Sum(f => f.Cells.Count(c => (c.Kind == "THANG" || c.Kind == "WC" || c.Kind == "WCR")
                && !(PlanLot.Inside(L, c.X0, c.Y0, 50) && PlanLot.Inside(L, c.X1, c.Y0, 50) && PlanLot.Inside(L, c.X1, c.Y1, 50) && PlanLot.Inside(L, c.X0, c.Y1, 50))));
            return ps.OrderBy(Out).ToList();
        }

        /// <summary>Thông số từ công cụ AI (lorlefen_mbtd set): w, d, front, rear tính bằng mét; floors, tum,
        /// lift, villa; levels "L2=…"; opt chuỗi PgOpt đầy đủ. Xong thì tính lại phương án.</summary>
        public static void Apply(System.Text.Json.Nodes.JsonObject a)
        {
            Load();
            var o = Opt.Clone();
            double? M(string k) => a[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out double x) ? x * 1000 : null;
            if (a["opt"] is System.Text.Json.Nodes.JsonValue ov && ov.TryGetValue(out string os)) o = PgOpt.Parse(os, o);
            if (M("w") is double w) o.W = w;
            if (M("d") is double d) o.D = d;
            if (M("front") is double f) o.Front = f;
            if (M("rear") is double r) o.Rear = r;
            if (a["floors"] is System.Text.Json.Nodes.JsonValue fv && fv.TryGetValue(out int floors) && floors > 0)
            {
                bool tum = a["tum"] is System.Text.Json.Nodes.JsonValue tv && tv.TryGetValue(out bool t) ? t : o.Levels.Any(l => l.Tum);
                var n = PgOpt.TypicalFor(floors, tum, o.W, o.D, o.Front, o.Rear, o.To);
                o.Levels = n.Levels;
            }
            if (a["lift"] is System.Text.Json.Nodes.JsonValue lv && lv.TryGetValue(out bool lift)) o.Lift = lift;
            if (a["villa"] is System.Text.Json.Nodes.JsonValue vv && vv.TryGetValue(out bool villa)) o.House = villa ? 1 : 0;
            // Each "Lk=…" replaces storey k's program only.
            if (a["levels"] is System.Text.Json.Nodes.JsonArray la)
                foreach (var s in la.Select(x => x?.ToString() ?? ""))
                {
                    int eq = s.IndexOf('=');
                    if (eq > 1 && (s[0] == 'L' || s[0] == 'l') && int.TryParse(s.Substring(1, eq - 1), out int k) && k >= 1 && k <= o.Levels.Count)
                        o.Levels[k - 1] = PgLevel.Parse(s.Substring(eq + 1));
                }
            Opt = o;
            Editing = false;
            Index = 0;
            RegenerateNow();
            Save();
            OptGen++;
            Fire();
        }
    }
}
