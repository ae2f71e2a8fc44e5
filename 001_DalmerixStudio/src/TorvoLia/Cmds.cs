using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Việc chung của các lệnh kết cấu: tên tệp, cấu kiện của block, dấu thông số, chi tiết theo mặt bằng.</summary>
    public static class Cmds
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>Tên dùng được làm tên tệp: ký tự cấm đổi thành '_'.</summary>
        public static string SafeFile(string s)
        {
            s = (s ?? "").Trim();
            foreach (char bad in Path.GetInvalidFileNameChars().Concat("<>/\\\":;?*|")) s = s.Replace(bad, '_');
            return s.Length == 0 ? "_" : s;
        }

        /// <summary>Cấu kiện của block DALMERIX_&lt;tên&gt;[_S…|_P…|_L…]; suf là phần sau tên (rỗng khi trùng hẳn).</summary>
        public static Mong ItemOfBlock(Project prj, string block, out string suf)
        {
            suf = null;
            var bn = (block ?? "").ToUpperInvariant();
            // Longer names first, so D10's blocks are not taken by D1.
            foreach (var it in prj.Items.OrderByDescending(i => i.Name.Length))
            {
                var pre = Acad.BlockName(it).ToUpperInvariant();
                if (bn == pre) { suf = ""; return it; }
                if (bn.StartsWith(pre + "_") && bn.Length > pre.Length + 2 && "SPL".IndexOf(bn[pre.Length + 1]) >= 0) { suf = bn.Substring(pre.Length); return it; }
            }
            return null;
        }

        /// <summary>Dấu thông số của cấu kiện và dự án (FNV-1a 64, hệ 16): đổi thông số nào thì dấu đổi.</summary>
        public static string Stamp(Project prj, Mong it)
        {
            ulong h = 14695981039346656037UL;
            void Add(string s) { foreach (char ch in s) { h ^= ch; h *= 1099511628211UL; } h ^= '|'; h *= 1099511628211UL; }
            Add(it.Type); Add(it.Name); Add(it.Qty.ToString(IC));
            foreach (var kv in it.P.OrderBy(k => k.Key, StringComparer.Ordinal)) Add(kv.Key + "=" + kv.Value.ToString("R", IC));
            foreach (var kv in it.T.OrderBy(k => k.Key, StringComparer.Ordinal)) Add(kv.Key + "=" + kv.Value);
            foreach (var kv in prj.N.OrderBy(k => k.Key, StringComparer.Ordinal)) Add(kv.Key + "=" + kv.Value.ToString("R", IC));
            foreach (var kv in prj.S.OrderBy(k => k.Key, StringComparer.Ordinal)) Add(kv.Key + "=" + kv.Value);
            return h.ToString("x16");
        }

        /// <summary>Dấu thông số của mọi cấu kiện theo Id, chụp trước khi sửa.</summary>
        public static Dictionary<string, string> Snapshot(Project prj) => prj.Items.ToDictionary(i => i.Id, i => Stamp(prj, i));

        /// <summary>Thông số chung của dự án (số và chữ) thành một chuỗi để so trước / sau khi sửa.</summary>
        public static string SnapSettings(Project prj) =>
            string.Join("|", prj.N.OrderBy(k => k.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.ToString("R", IC))
                .Concat(prj.S.OrderBy(k => k.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)));

        /// <summary>Id các cấu kiện mới hay có dấu đổi so với lúc chụp; thông số chung đổi thì mọi cấu kiện.</summary>
        public static HashSet<string> Changed(Project prj, Dictionary<string, string> snap, string snapSet)
        {
            bool all = SnapSettings(prj) != snapSet;
            return new HashSet<string>(prj.Items.Where(i => all || !snap.TryGetValue(i.Id, out var st) || st != Stamp(prj, i)).Select(i => i.Id));
        }

        static List<StripInst> Placed(Mong it, List<StripInst> strips) =>
            strips.Where(s => s.Spans == null && !s.Panel && string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)).ToList();

        // Placed segments of one length and end offsets, the most numerous group first.
        static List<StripInst> Group(List<StripInst> lin) =>
            lin.GroupBy(s => Math.Round(s.L) + "|" + Math.Min(s.RbL, s.RbR) + "|" + Math.Max(s.RbL, s.RbR)).OrderByDescending(q => q.Count()).First().ToList();

        /// <summary>Cấu kiện thẳng (trừ giằng theo tuyến) đặt trên mặt bằng: chi tiết vẽ theo nhóm đoạn cùng
        /// chiều dài nhiều nhất, dt = số đoạn của nhóm ấy.</summary>
        public static bool LinearMode(Mong it, List<StripInst> strips, out int dt)
        {
            dt = 0;
            if (!Defs.IsLinear(it.Type) || it.Type == "giang" || !it.QtyAuto) return false;
            var lin = Placed(it, strips);
            dt = lin.Count > 0 ? Group(lin).Count : 0;
            return dt > 0;
        }

        /// <summary>Cấu kiện đem vẽ chi tiết: giằng lấy các tuyến đã đặt, cấu kiện thẳng khác lấy chiều dài
        /// và độ lệch hai đầu của nhóm đoạn nhiều nhất; còn lại giữ nguyên.</summary>
        public static Mong ForDetail(Mong it, List<StripInst> strips)
        {
            if (!Defs.IsLinear(it.Type) || !it.QtyAuto) return it;
            var lin = Placed(it, strips);
            if (lin.Count == 0) return it;
            var c = it.Clone(); c.Name = it.Name; c.OrigName = it.OrigName; c.Id = it.Id;
            if (it.Type == "giang") { Calc.SetGiangRuns(c.P, Calc.GiangRuns(lin, it.P["tru"])); return c; }
            var g = Group(lin)[0];
            c.P["L"] = Math.Round(g.L); c.P["rbL"] = Math.Min(g.RbL, g.RbR); c.P["rbR"] = Math.Max(g.RbL, g.RbR);
            return c;
        }
    }
}
