using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{
    /// <summary>Làm chung Kiến trúc: tất cả làm trên BẢN TRUNG TÂM,
    /// mỗi người sửa lâu trên bản sao riêng; SAVE = ghi gọn thay đổi lên trung tâm;
    /// đồng bộ = ghép bản sao với trung tâm theo đối tượng (TRƯỚC khi ghi).
    /// Không internet: lock-file + bản lưu theo chuỗi phiên bản.</summary>
    public static class KtTeam
    {
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);

        // ---- trạng thái phiên (lưu trên tài liệu, sống qua mở lại/lưu) ----
        private sealed class State
        {
            public TeamInfo Info;
            public HashSet<string> Journal;
        }
        private static readonly ConditionalWeakTable<CadDocument, State> states
            = new ConditionalWeakTable<CadDocument, State>();

        public const string LocalKey = "LORLEFEN_TEAM_LOCAL";
        public const string BaseKey = "LORLEFEN_TEAM_BASE";
        public const string JournalKey = "LORLEFEN_TEAM_JOURNAL";
        public const string CentralKey = "LORLEFEN_TEAM_CENTRAL";   // trên TRUNG TÂM

        /// <summary>Tắt kiểm tra/ghi quyền sở hữu khi ghi nhận thay đổi.</summary>
        public static bool NoBorrow;

        #region xrecord helpers
        public static List<string> XGet(CadDocument doc, string key)
        {
            try
            {
                // Entry values are converted to strings in invariant culture. Any failure or
                // missing key gives null rather than an empty list.
                if (doc.RootDictionary != null && doc.RootDictionary.TryGetEntry(key, out XRecord x))
                    return x.Entries.Select(e => Convert.ToString(e.Value, CI) ?? "").ToList();
            }
            catch { }
            return null;
        }
        public static void XSet(CadDocument doc, string key, IEnumerable<string> lines)
        {
            if (!doc.RootDictionary.TryGetEntry(key, out XRecord x))
            {
                x = new XRecord(key);
                doc.RootDictionary.Add(x);
            }
            // Existing entries are cleared, so the record holds exactly the given lines in order.
            x.Clear();
            foreach (var l in lines)
                x.CreateEntry(1, l);                 // 1 = dxfCode String
        }
        public static void XDel(CadDocument doc, string key)
        {
            try { if (doc.RootDictionary.ContainsKey(key)) doc.RootDictionary.Remove(key); }
            catch { }
        }
        #endregion

        #region trạng thái
        /// <summary>
        /// Team info is loaded once per document from the local xrecord and then kept in a weak
        /// table, so it lives as long as the document object. Fewer than four stored fields means
        /// not a team copy.
        /// </summary>
        private static State St(CadDocument doc) => states.GetValue(doc, d =>
        {
            var s = new State();
            var local = XGet(d, LocalKey);
            if (local != null && local.Count >= 4)
            {
                // Unparsable version or seed values fall back to 0. A seed of 0 makes every handle
                // count as new.
                int.TryParse(local[2], NumberStyles.Integer, CI, out int bv);
                ulong.TryParse(local[3], NumberStyles.HexNumber, CI, out ulong bs);
                s.Info = new TeamInfo
                {
                    Central = PathMap.Local(local[0]), Stored = local[0],
                    User = local[1], BaseVer = bv, BaseSeed = bs,
                };
            }
            return s;
        });

        /// <summary>Dịch đường dẫn team lưu trong tệp sang máy đang mở (ổ mạng map khác chữ).</summary>
        public static void Remap(CadDocument doc)
        {
            // Only the machine-local path is rebuilt. The stored form stays as written in the
            // file.
            var ti = Info(doc);
            if (ti != null && !string.IsNullOrEmpty(ti.Stored))
                ti.Central = PathMap.Local(ti.Stored);
        }

        public static TeamInfo Info(CadDocument doc) => doc == null ? null : St(doc).Info;
        public static bool IsCentral(CadDocument doc) => XGet(doc, CentralKey) != null;

        /// <summary>Danh sách thay đổi ghi vào từ SAVE trước (nhãn entity).</summary>
        public static HashSet<string> Journal(CadDocument doc)
        {
            var st = St(doc);
            // The journal is loaded lazily from the xrecord the first time it's used in this
            // session, then changed in memory and written back by Record.
            if (st.Journal == null)
                st.Journal = new HashSet<string>(XGet(doc, JournalKey) ?? new List<string>());
            return st.Journal;
        }

        /// <summary>Biến tài liệu thành BẢN SAO TEAM: xoá dấu trung tâm (nếu có), ghi mốc = hiện tại.</summary>
        public static void MakeLocal(CadDocument doc, string central, string user, int ver)
        {
            // The central marker is removed first so the file is no longer recognised as central.
            // The base snapshot and an empty journal are then written alongside the local info.
            XDel(doc, CentralKey);
            var ti = new TeamInfo
            {
                Central = PathMap.Local(central),
                Stored = central, User = user, BaseVer = ver,
                BaseSeed = NextHandle(doc),
            };
            XSet(doc, LocalKey, new[]
            {
                ti.Stored, user, ver.ToString(CI), ti.BaseSeed.ToString("X"),
            });
            XSet(doc, BaseKey, Snapshot(doc));
            XSet(doc, JournalKey, Array.Empty<string>());
            var st = St(doc);
            st.Info = ti;
            st.Journal = new HashSet<string>();
        }

        /// <summary>Bỏ dấu team (khỏi team, trở về làm việc bình thường).</summary>
        public static void Detach(CadDocument doc)
        {
            XDel(doc, LocalKey);
            XDel(doc, BaseKey);
            XDel(doc, JournalKey);
            XDel(doc, CentralKey);
            var st = St(doc);
            st.Info = null;
            st.Journal = null;
        }

        /// <summary>Handle cao nhất đang dùng + 1 (làm mốc ranh giới đối tượng mới/cũ).
        /// Lấy max khoá (handle) thực tế trong bảng đối tượng, không chỉ dựa HandleSeed —
        /// vì HandleSeed có thể nhỏ hơn handle đã dùng.</summary>
        public static ulong NextHandle(CadDocument doc)
        {
            // Reads a non-public field by reflection. If the field is absent or not an
            // IDictionary, the catch leaves max at 0 and the result falls back to HandleSeed.
            var f = typeof(CadDocument).GetField("_cadObjects", BindingFlags.Instance | BindingFlags.NonPublic);
            ulong max = 0;
            try
            {
                var dict = (System.Collections.IDictionary)f.GetValue(doc);
                foreach (var k in dict.Keys)
                    if (k is ulong u && u > max) max = u;
            }
            catch { }
            // The largest handle in the object table plus one, but never below HandleSeed. For
            // example, keys up to 0x2A0 with HandleSeed 0x250 give 0x2A1.
            return Math.Max(max + 1, doc.Header.HandleSeed);
        }
        #endregion

        #region chữ ký ngữ nghĩa (để biết "ai sửa cái gì")
        /// <summary>Dòng mốc: "P|" dữ liệu dự án, "L|" layer, "O|" handle + tên layout giấy.</summary>
        public static List<string> Snapshot(CadDocument doc)
        {
            var lines = new List<string>();
            foreach (var raw in KcCad.RawLines(doc))
                lines.Add("P|" + raw);
            foreach (var ly in doc.Layers)
                lines.Add("L|" + LayerLine(ly));
            foreach (var lo in LayoutOps.Paper(doc))
                lines.Add("O|" + lo.Handle.ToString("X") + "\u0001" + lo.Name);
            return lines;
        }
        /// <summary>Phần dữ liệu dự án (dòng "P|") của mốc.</summary>
        public static List<string> BaseProject(CadDocument doc) =>
            (XGet(doc, BaseKey) ?? new List<string>())
            .Where(s => s.StartsWith("P|", StringComparison.Ordinal)).Select(s => s.Substring(2)).ToList();
        public static List<string> BaseLayers(CadDocument doc) =>
            (XGet(doc, BaseKey) ?? new List<string>())
            .Where(s => s.StartsWith("L|", StringComparison.Ordinal)).Select(s => s.Substring(2)).ToList();

        /// <summary>Bản đồ layout của mốc: handle → tên.</summary>
        public static List<KeyValuePair<ulong, string>> BaseLayouts(CadDocument doc)
        {
            var res = new List<KeyValuePair<ulong, string>>();
            foreach (var s in XGet(doc, BaseKey) ?? new List<string>())
                if (s.StartsWith("O|", StringComparison.Ordinal))
                {
                    // Layout lines are "O|" followed by the hex handle, U+0001 and the name. Lines
                    // without a separator or with a bad handle are skipped.
                    int sep = s.IndexOf('\u0001');
                    if (sep > 2 && ulong.TryParse(s.Substring(2, sep - 2),
                            NumberStyles.HexNumber, CI, out ulong h))
                        res.Add(new KeyValuePair<ulong, string>(h, s.Substring(sep + 1)));
                }
            return res;
        }

        /// <summary>Layout đổi tên/xoá so với mốc.
        /// renamed = (handle, tên cũ, tên mới); deleted = layout của mốc không còn.</summary>
        public static void LayoutChanges(CadDocument doc,
            out List<Tuple<ulong, string, string>> renamed,
            out List<KeyValuePair<ulong, string>> deleted)
        {
            renamed = new List<Tuple<ulong, string, string>>();
            deleted = new List<KeyValuePair<ulong, string>>();
            var baseL = BaseLayouts(doc);
            // Without a base layout record (copy made before layouts were recorded, or never made
            // local) nothing is reported as renamed or deleted.
            if (baseL.Count == 0) return;
            var mine = LayoutOps.Paper(doc).ToList();
            // The set holds base layout names. A layout counts as renamed only when its base
            // handle still exists under a name that no base layout used. If a layout now carries
            // another base layout's name, its old entry is reported as deleted.
            var mineNames = new HashSet<string>(baseL.Select(b => b.Value), StringComparer.OrdinalIgnoreCase);
            foreach (var bl in baseL)
            {
                // tên vẫn còn → không đổi
                if (mine.Any(l => string.Equals(l.Name, bl.Value, StringComparison.OrdinalIgnoreCase))) continue;
                var l = mine.FirstOrDefault(x => x.Handle == bl.Key);
                if (l != null && !mineNames.Contains(l.Name))
                    renamed.Add(Tuple.Create(bl.Key, bl.Value, l.Name));   // cùng handle, tên mới
                else
                    deleted.Add(bl);                                       // đã xoá
            }
        }

        /// <summary>Dòng layer (tên+màu+cờ+dạng đường+nét+in).</summary>
        public static string LayerLine(Layer ly) =>
            string.Concat(ly.Name, "\u0001", ly.Color.Index, ":",
                ly.Color.IsTrueColor ? ly.Color.TrueColor.ToString(CI) : "", "\u0001", (ly.IsOn ? 1 : 0), "\u0001",
                ((ly.Flags & LayerFlags.Frozen) != 0 ? 1 : 0), "\u0001", ((ly.Flags & LayerFlags.Locked) != 0 ? 1 : 0), "\u0001",
                ly.LineType?.Name, "\u0001", ((int)ly.LineWeight).ToString(), "\u0001", ly.PlotFlag ? 1 : 0);

        /// <summary>Khoá nhóm record cùng loại: N/S/I = loại + tên.
        /// Khác tên sửa cùng lúc → cả hai bản cùng tồn tại (không xoá bản trung tâm theo bản cũ).</summary>
        private static string PKey(string line)
        {
            var seg = line.Split('|');
            if (seg[0] == "N" || seg[0] == "S" || seg[0] == "I")
                if (seg.Length > 1) return seg[0] + "|" + seg[1];
            return seg[0];
        }

        /// <summary>Ghép 3 bản theo khoá: bas (mốc) / mine (bản sao) / cen (trung tâm).
        /// changed = có thay đổi so với bản trung tâm. conflicts = khoá sửa cả hai KHÁC NỘI DUNG
        /// (takeMine thì lấy bản sao cho các khoá đó).</summary>
        public static List<string> Merge3(List<string> bas, List<string> mine, List<string> cen,
            Func<string, string> key, bool takeMine, List<string> conflicts, out bool changed)
        {
            Func<List<string>, Dictionary<string, string>> map0 = l =>
            {
                var mh = new Dictionary<string, string>();
                foreach (var s in l)
                {
                    var k = key(s);
                    // Only the first line per key is kept. Later duplicates in any of the three
                    // lists are ignored, for example two "N|a|..." lines keep only the first.
                    if (!mh.ContainsKey(k)) mh[k] = s;
                }
                return mh;
            };
            var bm = map0(bas);
            var mm = map0(mine);
            var cm = map0(cen);
            var result = new List<string>();
            var ckeys = cen.Select(key).ToList();
            foreach (var s in mine)
            {
                var k = key(s);
                // Keys created only in the local copy are appended after all central keys, so the
                // result keeps central order first and new local keys after, in local order.
                if (!cm.ContainsKey(k) && !ckeys.Contains(k)) ckeys.Add(k);  // bản sao tự tạo → giữ
            }
            changed = false;
            // Distinct guards against a central list that repeats a key, so each key produces at
            // most one output line.
            foreach (var k in ckeys.Distinct())
            {
                bm.TryGetValue(k, out var b0);
                mm.TryGetValue(k, out var m0);
                cm.TryGetValue(k, out var c0);
                // The central copy wins by default: a key changed only on the central side, or
                // unchanged everywhere, keeps the central line, and a key missing from the central
                // copy and untouched locally stays dropped.
                string chose = c0;                       // mặc định giữ bản trung tâm
                // A local edit is a key whose local line differs from the base line, so a key
                // deleted locally (line null) also counts as an edit and removes the key unless
                // the central side changed it too.
                if (m0 != b0)                            // bản sao có sửa
                {
                    // One-sided edit, or both sides made the same edit: take the local line.
                    // Changed is set only when that actually differs from the central line, so
                    // identical edits leave changed false.
                    if (c0 == b0 || c0 == m0)            // trung tâm chưa đổi / giống bản sao
                    {
                        chose = m0;
                        if (c0 != m0) changed = true;
                    }
                    else                                  // sửa cả hai khác nhau
                    {
                        conflicts?.Add(k);
                        if (takeMine) { chose = m0; changed = true; }
                    }
                }
                if (chose != null) result.Add(chose);
            }
            return result;
        }

        public static List<string> MergeProject(List<string> bas, List<string> mine,
            List<string> cen, bool takeMine, List<string> conflicts, out bool changed) =>
            Merge3(bas, mine, cen, PKey, takeMine, conflicts, out changed);

        /// <summary>Khoá layer = tên (phần đầu dòng).</summary>
        public static string LayerKey(string line)
        {
            var i = line.IndexOf('\u0001');
            return i < 0 ? line : line.Substring(0, i);
        }

        /// <summary>Áp dòng layer (đã merge) vào tài liệu.</summary>
        public static void ApplyLayer(CadDocument doc, string line)
        {
            var p = line.Split('\u0001');
            // Lines with fewer than eight fields are ignored. A missing layer is created by name.
            if (p.Length < 8) return;
            if (!doc.Layers.TryGetValue(p[0], out Layer ly))
            {
                ly = new Layer(p[0]);
                doc.Layers.Add(ly);
            }
            var cs = p[1].Split(':');
            // A non-empty true-colour part takes precedence over the index. When neither parses,
            // the colour is left as it is.
            if (cs.Length > 1 && cs[1].Length > 0
                && int.TryParse(cs[1], NumberStyles.Integer, CI, out int tc))
                ly.Color = Color.FromTrueColor((uint)tc);
            else if (short.TryParse(cs[0], NumberStyles.Integer, CI, out short ci))
                ly.Color = new Color(ci);
            ly.IsOn = p[2] == "1";
            // Only bits 1 and 4 (frozen and locked) are set or cleared. Other flag bits are
            // preserved.
            ly.Flags = (LayerFlags)(p[3] == "1" ? (int)ly.Flags | 1 : (int)ly.Flags & ~1);
            ly.Flags = (LayerFlags)(p[4] == "1" ? (int)ly.Flags | 4 : (int)ly.Flags & ~4);
            // An unknown line type name leaves the layer's current line type.
            if (p[5].Length > 0 && doc.LineTypes.TryGetValue(p[5], out LineType lt)) ly.LineType = lt;
            if (int.TryParse(p[6], NumberStyles.Integer, CI, out int lw)) ly.LineWeight = (LineWeightType)(short)lw;
            ly.PlotFlag = p[7] == "1";
        }
        #endregion

        #region phân loại đối tượng (lọc ra những gì máy tự dựng lại)
        private static readonly string[] AutoTables = {
            "KT_FURNSCHED", "KT_DOORSCHEDULE", "KT_ROOMTABLE", "KT_FLOORTABLE", "KT_FINISHTABLE",
            "KT_SCHEDULE" };

        public static bool Derived(Entity e)
        {
            if (e == null) return false;
            // Objects the program rebuilds itself (views, grids, certain section markers,
            // generated blocks, auto tables, revision tables) are excluded from journaling and
            // change lists.
            if (Kx.Has(e, "VNM_VIEW") || Kx.Has(e, "DALMERIX_GRID")) return true;
            if (Kx.Has(e, "VNM_DN"))
            {
                var m = DnCad.Get(e);
                if (m != null && m.Length > 0 && (m[0] == "NEN" || m[0] == "TEN")) return true;
            }
            if (e is Insert ib && ib.Block != null
                && ib.Block.Name.StartsWith("DALMERIX_DN_NEN_", StringComparison.OrdinalIgnoreCase))
                return true;
            // bảng biểu máy tự dựng lại: dữ liệu mở rộng có giá trị thứ 3 = "AUTO"
            if (e is Insert && e.ExtendedData != null)
                foreach (var tbl in AutoTables)
                    if (Kx.Has(e, tbl))
                    {
                        var o = Kx.Values(e, tbl);
                        // An auto table is recognised only when its third extended-data value
                        // under one of the listed application names is "AUTO".
                        if (o.Count >= 3 && Convert.ToString(o[2], CI) == "AUTO") return true;
                    }
            if (Kx.Has(e, "LORLEFEN_REVTAB")) return true;
            if (KtArch2.Derived(e)) return true;
            return false;
        }
        #endregion

        #region không gian / team (ranh giới = bảng handle trung tâm)
        /// <summary>Loại không gian chứa entity: "" mô hình, tên block giấy cho không gian giấy,
        /// "B:tên" định nghĩa block. null = chưa gắn block chứa.</summary>
        public static string SpaceOf(CadDocument doc, Entity e)
        {
            // An entity without an owning block record gives null, which callers treat as having
            // no space.
            var owner = e.Owner as BlockRecord;
            if (owner == null) return null;
            if (owner == doc.ModelSpace
                || owner.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase)) return "";
            if (owner.Layout != null || owner.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase))
                return owner.Name;
            return "B:" + owner.Name;
        }
        #endregion

        #region file/log/lock/quyền
        public static string TeamDir(string central) => central + ".dcadteam";

        /// <summary>Lịch sử đồng bộ (dòng append: ver \t giờ \t user \t M:h,h \t D:h,h \t A:n \t ghi chú).</summary>
        public static List<TeamLogEntry> ReadLog(string central)
        {
            var res = new List<TeamLogEntry>();
            var lf = Path.Combine(TeamDir(central), "log.tsv");
            try
            {
                if (!File.Exists(lf)) return res;
                foreach (var ln in ReadShared(lf))
                {
                    var p = ln.Split('\t');
                    // Lines with fewer than six fields or a non-numeric version are skipped.
                    // Handle lists drop unparsable or zero entries.
                    if (p.Length < 6 || !int.TryParse(p[0], out int v)) continue;
                    var e = new TeamLogEntry { Ver = v, Time = p[1], User = p[2], Note = p.Length > 6 ? p[6] : "" };
                    Func<string, List<ulong>> lst = s => s.Length > 2
                        ? s.Substring(2).Split(',').Select(x => ulong.TryParse(x, NumberStyles.HexNumber, CI, out ulong h) ? h : 0UL)
                           .Where(u => u != 0).ToList() : new List<ulong>();
                    e.M = lst(p[3]); e.D = lst(p[4]);
                    // "A:n" is parsed after its two-character prefix. A missing or bad number
                    // leaves A at 0.
                    int.TryParse(p[5].Length > 2 ? p[5].Substring(2) : "0", out int a);
                    e.A = a;
                    res.Add(e);
                }
            }
            catch { }
            return res;
        }

        public static int CentralVersion(string central)
        {
            var log = ReadLog(central);
            // A missing or empty log means version 0.
            return log.Count == 0 ? 0 : log.Max(e => e.Ver);
        }

        /// <summary>Ghi bổ sung (AppendAllText) một dòng log, có thử lại ngắn khi tệp đang bận.</summary>
        public static void AppendLog(string central, TeamLogEntry e)
        {
            Directory.CreateDirectory(TeamDir(central));
            var ln = string.Concat(e.Ver.ToString(CI), "\t", e.Time, "\t", e.User, "\tM:",
                string.Join(",", e.M.Select(h => h.ToString("X"))), "\tD:",
                string.Join(",", e.D.Select(h => h.ToString("X"))), "\tA:", e.A.ToString(CI), "\t",
                (e.Note ?? "").Replace('\t', ' ').Replace('\n', ' '));
            WithRetry(() => File.AppendAllText(Path.Combine(TeamDir(central), "log.tsv"), ln + "\n", new System.Text.UTF8Encoding(false)));
        }

        /// <summary>Đọc file ghi-bổ-sung: FileShare.ReadWrite để đọc được khi tiến trình khác đang append/ghi.</summary>
        private static List<string> ReadShared(string f)
        {
            // ReadWrite and Delete sharing lets the file be read while another process appends or
            // moves it. Blank lines are dropped.
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
            {
                var res = new List<string>();
                string ln;
                while ((ln = sr.ReadLine()) != null)
                    if (ln.Length > 0) res.Add(ln);
                return res;
            }
        }

        /// <summary>Thử lại khi gặp IOException (máy khác đang ghi); quá số lần thì để lỗi thoát ra ngoài.</summary>
        private static void WithRetry(Action a)
        {
            int tries = 0;
            while (true)
            {
                try { a(); return; }
                catch (IOException) when (tries < 20) { System.Threading.Thread.Sleep(50); tries++; }
            }
        }

        public sealed class SyncLock : IDisposable
        {
            private readonly string f;
            public SyncLock(string file) { f = file; }
            /// <summary>
            /// Disposing deletes the lock file. Failures are ignored, so a file left behind expires
            /// through the 10-minute rule.
            /// </summary>
            public void Dispose() { try { File.Delete(f); } catch { } }
        }

        /// <summary>Lock đồng bộ: tạo lock-file độc quyền; quá 10' coi như chết (xoá & thử lại 1 lần).</summary>
        public static SyncLock Lock(string central, string user, out string who)
        {
            who = null;
            Directory.CreateDirectory(TeamDir(central));
            var lf = Path.Combine(TeamDir(central), "lock");
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // CreateNew fails with IOException if the lock file exists, which makes
                    // creation the atomic test between machines sharing the folder.
                    using (var fs = new FileStream(lf, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var sw = new StreamWriter(fs))
                        sw.Write(user + "\t" + DateTime.UtcNow.ToString("o", CI) + "\t" + System.Diagnostics.Process.GetCurrentProcess().Id);
                    return new SyncLock(lf);
                }
                catch (IOException)
                {
                    try
                    {
                        var parts = File.ReadAllText(lf).Split('\t');
                        who = parts.Length > 0 ? parts[0] : "?";
                        // A lock older than 10 minutes (UTC timestamp in the file) is deleted and
                        // creation is retried once. A fresh or unreadable lock returns null with
                        // who set when it could be read.
                        if (parts.Length > 1 && DateTime.TryParse(parts[1], CI,
                                DateTimeStyles.RoundtripKind, out DateTime t)
                            && (DateTime.UtcNow - t).TotalMinutes > 10)
                        { File.Delete(lf); continue; }
                    }
                    catch { }
                    return null;
                }
            }
            return null;
        }

        /// <summary>Bản đồ sở hữu hiện tại (handle → tên); "-tên" trong file = thả.</summary>
        private sealed class Owners
        {
            public DateTime Mt;
            public long Len;
            public Dictionary<ulong, string> Map = new Dictionary<ulong, string>();
        }
        private static readonly Dictionary<string, Owners> ownCache =
            new Dictionary<string, Owners>(StringComparer.OrdinalIgnoreCase);

        public static Dictionary<ulong, string> ReadOwners(string central)
        {
            var f = Path.Combine(TeamDir(central), "owners.tsv");
            if (!File.Exists(f)) return new Dictionary<ulong, string>();
            var fi = new FileInfo(f);
            var mt = fi.LastWriteTimeUtc;
            var len = fi.Length;
            // The cache is keyed by path and trusted while write time and length are unchanged.
            // Callers get the cached dictionary itself, so it must not be modified.
            lock (ownCache)
                if (ownCache.TryGetValue(f, out var hit) && hit.Mt == mt && hit.Len == len)
                    return hit.Map;
            // Write time and length are taken before reading, so an append that lands during the
            // read changes the length and forces a reread next time.
            var o = new Owners { Mt = mt, Len = len };
            try
            {
                foreach (var ln in ReadShared(f))
                {
                    var p = ln.Split('\t');
                    // Workgroup lines ("WS:...") fail the hex parse and are ignored here.
                    // ReadWsOwners reads them instead.
                    if (p.Length >= 2 && ulong.TryParse(p[0], NumberStyles.HexNumber, CI, out ulong h))
                    {
                        // A release line "-user" removes the entry only if that user is the
                        // current owner, so a stale release from a previous owner can't drop a
                        // later claim. Later claim lines simply overwrite.
                        if (p[1].StartsWith("-", StringComparison.Ordinal))
                        {   // thả: chỉ xoá nếu đúng là chủ hiện tại
                            if (o.Map.TryGetValue(h, out string cur) && "-" + cur == p[1]) o.Map.Remove(h);
                        }
                        else
                            o.Map[h] = p[1];
                    }
                }
            }
            catch { }
            lock (ownCache) ownCache[f] = o;
            return o.Map;
        }

        /// <summary>Log đọc qua cache (invalidate theo mốc + kích thước file).</summary>
        private sealed class LogCache
        {
            public DateTime Mt;
            public long Len;
            public List<TeamLogEntry> Log;
        }
        private static readonly Dictionary<string, LogCache> logCache =
            new Dictionary<string, LogCache>(StringComparer.OrdinalIgnoreCase);
        private static List<TeamLogEntry> LogCached(string central)
        {
            var lf = Path.Combine(TeamDir(central), "log.tsv");
            if (!File.Exists(lf)) return new List<TeamLogEntry>();
            var fi = new FileInfo(lf);
            var mt = fi.LastWriteTimeUtc;
            var len = fi.Length;
            lock (logCache)
                if (logCache.TryGetValue(lf, out var hit) && hit.Mt == mt && hit.Len == len)
                    return hit.Log;
            var log = ReadLog(central);
            lock (logCache) logCache[lf] = new LogCache { Mt = mt, Len = len, Log = log };
            return log;
        }

        /// <summary>Chủ tồn tại VĨNH VIỄN (trừ thả / khôi phục). Thả = bản ghi "-user"
        /// cho mọi đối tượng user đang giữ; trả về số đối tượng đã thả.</summary>
        public static int Relinquish(string central, string user)
        {
            var mine = ReadOwners(central).Where(kv => kv.Value == user).Select(kv => kv.Key).ToList();
            if (mine.Count == 0) return 0;
            var f = Path.Combine(TeamDir(central), "owners.tsv");
            // Writes directly rather than through AppendOwners, so the cache is not cleared here.
            // Callers rely on the length change, or RelinquishAll clears it.
            WithRetry(() => File.AppendAllText(f, string.Concat(mine.Select(h => h.ToString("X") + "\t-" + user + "\n")), new System.Text.UTF8Encoding(false)));
            return mine.Count;
        }

        /// <summary>Số đối tượng user đang giữ.</summary>
        public static int BorrowedBy(string central, string user) =>
            ReadOwners(central).Count(kv => kv.Value == user);
        #endregion

        #region ghi nhận thay đổi vào nhật ký RAM (không đụng trung tâm)
        /// <summary>Ghi journal; null = OK. Chữ trả cho menu khi không ghi (không hỏi).</summary>
        public static string Record(CadEditor ed, HashSet<Entity> touched)
        {
            var doc = ed.Doc;
            var inf = Info(doc);
            if (inf == null || touched == null || touched.Count == 0) return null;
            if (inf.Stale)
                return "Bản sao này đã đồng bộ — sửa trên bản đã ghép (mở lại "
                    + (inf.Reopen ?? "tệp bản sao") + "). Đã trả lại như trước bước này.";
            var labels = new List<string>();
            var orig = new List<ulong>();
            var origEnts = new List<Entity>();
            foreach (var e in touched)
            {
                if (Derived(e)) continue;
                var h = CadEditor.HandleOf(e);
                if (h == 0) continue;
                // đối tượng chưa gắn tài liệu → coi như mô hình
                var sp = e.Document != null ? SpaceOf(doc, e) : "";
                // Entities inside a block definition are recorded once as "B:name", and only for
                // the block currently open in block edit. Block entities outside that block are
                // skipped, and none of them take per-handle ownership.
                if (sp != null && sp.StartsWith("B:", StringComparison.Ordinal))
                {   // blockedit = định nghĩa: cả khối tính 1 lần theo nhãn block
                    if (ed.BlockEdit != null && sp == "B:" + ed.BlockEdit.Name)
                        labels.Add(sp);
                    continue;
                }
                labels.Add(h.ToString("X"));
                // Handles below BaseSeed existed when the copy was made, so touching them means
                // edit or delete. Handles at or above it were created locally and need no
                // ownership claim.
                if (h < inf.BaseSeed)
                {   // đối tượng CŨ = chạm vào = SỬA/XOÁ
                    orig.Add(h);
                    if (e.Document == doc) origEnts.Add(e);
                }
            }
            if (labels.Count == 0) return null;
            // Ownership checks run only when the team folder exists and at least one pre-existing
            // object was touched. Rejection returns a message and leaves the journal untouched.
            if (!NoBorrow && orig.Count > 0 && Directory.Exists(TeamDir(inf.Central)))
            {   // chiếm quyền sở hữu từng đối tượng sửa/xoá
                try
                {
                    var own = ReadOwners(inf.Central);
                    foreach (var h in orig)
                    {
                        // The first handle owned by someone else aborts the whole step.
                        // LastRejected lists every such handle, not just the first, so a borrow
                        // request can ask for all of them.
                        if (own.TryGetValue(h, out string cur) && cur != inf.User)
                        {
                            LastRejected = orig.Where(x => own.TryGetValue(x, out string c) && c != inf.User)
                                .Select(x => new KeyValuePair<string, string>(x.ToString("X"), own[x])).ToList();
                            return "Không sửa được: đối tượng " + h.ToString("X") + " đang được " + cur
                                + " mượn (sửa trên bản sao của họ) — TTXINMUON để xin " + cur
                                + ", hoặc chờ " + cur + " đồng bộ rồi DONGBO để lấy bản mới. Đã trả lại như trước bước này.";
                        }
                    }
                    {   // đối tượng thuộc nhóm làm việc người khác giữ cũng chặn
                        var wsBlock = CheckWs(doc, inf, origEnts);
                        if (wsBlock != null) return wsBlock;
                    }
                    {   // đối tượng cũ đã được người khác sửa/xoá và đồng bộ sau mốc của bản sao
                        // Log entries newer than this copy's base version and written by other
                        // users. An old handle they modified or deleted blocks the edit until the
                        // copy is synced.
                        var log = LogCached(inf.Central).Where(le => le.Ver > inf.BaseVer && le.User != inf.User).ToList();
                        foreach (var h in orig)
                        {
                            var hit = log.FirstOrDefault(le => le.M.Contains(h) || le.D.Contains(h));
                            if (hit != null)
                                return "Không sửa được: đối tượng " + h.ToString("X") + " đã được " + hit.User
                                    + " sửa và đồng bộ lên trung tâm (bản " + hit.Ver + ") — DONGBO để lấy bản mới rồi sửa."
                                    + " Đã trả lại như trước bước này.";
                        }
                    }
                    {   // ghi owners 1 lần cho mọi đối tượng chưa ai giữ
                        // Only handles nobody owns are appended. Handles already owned by this
                        // user are not written again, and Distinct avoids duplicate lines for the
                        // same handle.
                        var newClaims = orig.Where(h => !own.ContainsKey(h)).Distinct().ToList();
                        if (newClaims.Count > 0)
                        {
                            var claimTime = DateTime.UtcNow.ToString("o", CI);
                            WithRetry(() => File.AppendAllText(Path.Combine(TeamDir(inf.Central), "owners.tsv"),
                                string.Concat(newClaims.Select(h => h.ToString("X") + "\t" + inf.User + "\t" + claimTime + "\n")),
                                new System.Text.UTF8Encoding(false)));
                        }
                    }
                }
                catch { /* không hạ app khi không ghi được quyền */ }
            }
            var j = Journal(doc);
            int before = j.Count;
            foreach (var l in labels) j.Add(l);
            // The xrecord is rewritten only when a new label was added, so repeated edits to the
            // same objects don't touch the document dictionary.
            if (j.Count != before) XSet(doc, JournalKey, j);
            return null;
        }

        /// <summary>Thay đổi THẬT vs bản trung tâm (nhãn entity), phân loại cũ/mới.</summary>
        public static void Changes(CadDocument doc, out List<ulong> mod, out List<ulong> add,
            out List<ulong> del, out List<string> blocks)
        {
            mod = new List<ulong>();
            add = new List<ulong>();
            del = new List<ulong>();
            blocks = new List<string>();
            var inf = Info(doc);
            if (inf == null) return;
            foreach (var lb in Journal(doc))
            {
                if (lb.StartsWith("B:", StringComparison.Ordinal)) { blocks.Add(lb.Substring(2)); continue; }
                if (!ulong.TryParse(lb, NumberStyles.HexNumber, CI, out ulong h)) continue;
                // A journalled handle that still resolves to a live entity is a modification (old)
                // or addition (new). One that no longer resolves is a deletion only if it predates
                // BaseSeed. New objects created and then deleted vanish.
                if (doc.TryGetCadObject<CadObject>(h, out CadObject o) && o is Entity e && e.Document != null)
                {
                    if (Derived(e)) continue;
                    var sp = SpaceOf(doc, e);
                    // Entities now inside block definitions, or with no owning block, are left out
                    // here because block edits are reported through blocks.
                    if (sp == null || sp.StartsWith("B:", StringComparison.Ordinal)) continue;  // blockedit đã tính ở blocks
                    if (h < inf.BaseSeed) mod.Add(h); else add.Add(h);
                }
                else if (h < inf.BaseSeed) del.Add(h);
            }
            mod.Sort(); add.Sort(); del.Sort();
        }
        #endregion

        #region nhóm làm việc (ranh giới tổ = WORKSET gồm các nhóm)
        public const string WsPrefix = "WS:";

        /// <summary>Chủ nhóm = bản ghi trong owners.tsv: "WS:tên \t user" (thả = "-user").</summary>
        public static Dictionary<string, string> ReadWsOwners(string central)
        {
            var res = new Dictionary<string, string>(StringComparer.Ordinal);
            var f = Path.Combine(TeamDir(central), "owners.tsv");
            if (!File.Exists(f)) return res;
            try
            {
                foreach (var ln in ReadShared(f))
                {
                    if (!ln.StartsWith(WsPrefix, StringComparison.Ordinal)) continue;
                    var p = ln.Split('\t');
                    if (p.Length < 2) continue;
                    var ws = p[0].Substring(WsPrefix.Length);
                    if (p[1].StartsWith("-", StringComparison.Ordinal))
                    {
                        // Same release rule as for objects: "-user" removes the group only when
                        // that user holds it.
                        if (res.TryGetValue(ws, out string cur) && "-" + cur == p[1]) res.Remove(ws);
                    }
                    else res[ws] = p[1];
                }
            }
            catch { }
            return res;
        }

        /// <summary>Ghi bổ sung owners.tsv có retry + xoá cache quyền.</summary>
        private static void AppendOwners(string central, IEnumerable<string> lines)
        {
            var l = lines.ToList();
            if (l.Count == 0) return;
            Directory.CreateDirectory(TeamDir(central));
            var f = Path.Combine(TeamDir(central), "owners.tsv");
            WithRetry(() => File.AppendAllText(f, string.Concat(l.Select(s => s + "\n")), Utf8));
            // Every owners append clears the whole cache, so the next read within this process
            // rereads the file even if write time and length look unchanged.
            lock (ownCache) ownCache.Clear();
        }

        /// <summary>Giữ nhóm (cho user nếu trống; của mình sẵn thì thôi).</summary>
        public static string TakeWs(string central, string user, string ws, CadDocument doc)
        {
            // If the user already holds the group, nothing is written. If another user holds it, a
            // message is returned.
            if (ReadWsOwners(central).TryGetValue(ws, out string cur))
                return cur == user ? null
                    : "Nhóm làm việc \"" + ws + "\" đang do " + cur + " giữ — gửi yêu cầu (TTXINMUON) hoặc chờ " + cur + " trả.";
            // người khác đang mượn đối tượng trong nhóm → không giữ được
            foreach (var kv in ReadOwners(central))
            {
                if (kv.Value == user) continue;
                if (!doc.TryGetCadObject<CadObject>(kv.Key, out CadObject o)) continue;
                if (!(o is Entity e) || e.Document != doc) continue;
                if (KtModelVis.WsOf(doc, e) == ws)
                    return "Không giữ được nhóm \"" + ws + "\": " + kv.Value
                        + " đang mượn đối tượng " + kv.Key.ToString("X") + " trong nhóm — chờ " + kv.Value + " đồng bộ.";
            }
            AppendOwners(central, new[] { WsPrefix + ws + "\t" + user + "\t" + DateTime.UtcNow.ToString("o", CI) });
            return null;
        }

        /// <summary>Trả nhóm (thả nếu mình giữ); false = không phải mình.</summary>
        public static bool ReleaseWs(string central, string user, string ws)
        {
            // Only the current holder can release. Anyone else gets false and nothing is written.
            if (!ReadWsOwners(central).TryGetValue(ws, out string cur) || cur != user) return false;
            AppendOwners(central, new[] { WsPrefix + ws + "\t-" + user });
            return true;
        }

        /// <summary>Thả mọi đối tượng + mọi nhóm user đang giữ (RESETTAM).</summary>
        public static int RelinquishAll(string central, string user)
        {
            int n = Relinquish(central, user);
            var ws = ReadWsOwners(central).Where(kv => kv.Value == user).Select(kv => kv.Key).ToList();
            // An empty group list produces no write, because AppendOwners returns on zero lines.
            AppendOwners(central, ws.Select(w => WsPrefix + w + "\t-" + user));
            lock (ownCache) ownCache.Clear();
            return n + ws.Count;
        }

        /// <summary>Chặn sửa: đối tượng cũ thuộc nhóm do người khác giữ.</summary>
        private static string CheckWs(CadDocument doc, TeamInfo inf, IEnumerable<Entity> existing)
        {
            var owners = ReadWsOwners(inf.Central);
            // When no groups are held, the per-entity workgroup lookup is skipped entirely.
            if (owners.Count == 0) return null;
            foreach (var e in existing)
            {
                var ws = KtModelVis.WsOf(doc, e);
                if (owners.TryGetValue(ws, out string cur) && cur != inf.User)
                {
                    LastRejected = new List<KeyValuePair<string, string>>
                        { new KeyValuePair<string, string>(WsPrefix + ws, cur) };
                    return "Không sửa được: đối tượng " + e.Handle.ToString("X") + " thuộc nhóm làm việc \"" + ws
                        + "\" đang do " + cur + " giữ — TTXINMUON để xin, hoặc chờ " + cur + " trả. Đã trả lại như trước bước này.";
                }
            }
            return null;
        }
        #endregion

        #region yêu cầu mượn (KHÔNG internet: TSV + thông báo lúc mở)
        /// <summary>Các mục bị chặn ở lần ghi nhận gần nhất (mã mục, người đang giữ).</summary>
        public static List<KeyValuePair<string, string>> LastRejected = new List<KeyValuePair<string, string>>();

        private static readonly HashSet<string> seenAnswers = new HashSet<string>();   // trong phiên

        /// <summary>Đọc requests.tsv: mỗi id = nhiều dòng trạng thái, dòng SAU ghi đè dòng trước.</summary>
        public static List<BorrowRequest> ReadRequests(string central)
        {
            var byId = new Dictionary<string, BorrowRequest>();
            var order = new List<BorrowRequest>();
            var f = Path.Combine(TeamDir(central), "requests.tsv");
            if (!File.Exists(f)) return order;
            try
            {
                foreach (var ln in ReadShared(f))
                {   // id time from to mục(m1,m2,...) trạng_thái ghi_chú
                    var p = ln.Split('\t');
                    if (p.Length < 6) continue;
                    // The first line for an id fixes time, parties and items. Later lines for that
                    // id only update state and, when non-empty, the note. Output follows
                    // first-appearance order.
                    if (!byId.TryGetValue(p[0], out BorrowRequest r))
                    {
                        r = new BorrowRequest
                        {
                            Id = p[0], Time = p[1], From = p[2], To = p[3],
                            Items = p[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                        };
                        byId[p[0]] = r;
                        order.Add(r);
                    }
                    r.State = p[5];
                    if (p.Length > 6 && p[6].Length > 0) r.Note = p[6];
                }
            }
            catch { }
            return order;
        }

        private static void WriteRequest(string central, BorrowRequest r)
        {
            Directory.CreateDirectory(TeamDir(central));
            var ln = r.Id + "\t" + r.Time + "\t" + r.From + "\t" + r.To + "\t" + string.Join(",", r.Items)
                + "\t" + r.State + "\t" + (r.Note ?? "").Replace('\t', ' ').Replace('\n', ' ');
            WithRetry(() => File.AppendAllText(Path.Combine(TeamDir(central), "requests.tsv"), ln + "\n", Utf8));
        }

        /// <summary>Gửi yêu cầu mượn các mục (handle hoặc WS:nhóm) tới người đang giữ.</summary>
        public static BorrowRequest Request(string central, string from, string to, IEnumerable<string> items, string note)
        {
            var r = new BorrowRequest
            {
                Id = DateTime.UtcNow.ToString("yyMMddHHmmssfff", CI) + "-" + ((uint)from.GetHashCode()).ToString("X8").Substring(0, 3),
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI),
                From = from, To = to, Items = items.Distinct().ToList(), State = "mo", Note = note ?? "",
            };
            WriteRequest(central, r);
            return r;
        }

        /// <summary>Cấp: chuyển chủ từng mục (đối tượng hoặc WS:nhóm) cho người xin, thả nếu mình đang giữ.
        /// Chặn cấp khi mình đang sửa chính mục đó.</summary>
        public static string Grant(CadDocument doc, string central, string user, BorrowRequest r)
        {
            // Only the addressee of a request still in state "mo" can grant it. Any other call
            // returns a message and writes nothing.
            if (r.To != user || r.State != "mo") return "Yêu cầu không còn chờ anh cấp.";
            var j = Journal(doc);
            var own = ReadOwners(central);
            var owners = ReadWsOwners(central);
            var lines = new List<string>();
            string ts = DateTime.UtcNow.ToString("o", CI);
            foreach (var it in r.Items)
            {
                if (it.StartsWith(WsPrefix, StringComparison.Ordinal))
                {
                    var ws = it.Substring(WsPrefix.Length);
                    // A group can't be handed over while any journalled handle belongs to that
                    // group. Block labels and non-hex labels are skipped.
                    foreach (var lb in j)
                    {
                        if (ulong.TryParse(lb, NumberStyles.HexNumber, CI, out ulong hh)
                            && doc.TryGetCadObject<CadObject>(hh, out CadObject oo)
                            && oo is Entity ee && ee.Document == doc && KtModelVis.WsOf(doc, ee) == ws)
                            return "Anh đã sửa đối tượng " + lb + " trong nhóm \"" + ws + "\" mà chưa đồng bộ — DONGBO trước rồi cấp.";
                    }
                    // When the granter holds the group, a release line is written before the new
                    // claim. Otherwise only the claim is appended, which overwrites the current
                    // owner in the replay.
                    if (owners.TryGetValue(ws, out string curOwner) && curOwner == user) lines.Add(it + "\t-" + user);
                    lines.Add(it + "\t" + r.From + "\t" + ts);
                    continue;
                }
                // Items that are neither "WS:" entries nor hex handles are silently skipped.
                if (!ulong.TryParse(it, NumberStyles.HexNumber, CI, out ulong h)) continue;
                // Blocking happens before anything is written, because the lines are collected
                // first and appended in one call. A rejected grant leaves owners.tsv untouched.
                if (j.Contains(it)) return "Anh đã sửa đối tượng " + it + " mà chưa đồng bộ — DONGBO trước rồi cấp.";
                if (own.TryGetValue(h, out string cur) && cur == user) lines.Add(it + "\t-" + user);
                lines.Add(it + "\t" + r.From + "\t" + ts);
            }
            AppendOwners(central, lines);
            r.State = "cap";
            WriteRequest(central, r);
            return null;
        }

        public static void Deny(string central, string user, BorrowRequest r, string note)
        {
            if (r.To != user || r.State != "mo") return;
            r.State = "tuchoi";
            r.Note = note ?? "";
            WriteRequest(central, r);
        }

        /// <summary>Thông báo lúc mở tài liệu: yêu cầu chờ anh + kết quả phiếu anh đã gửi.</summary>
        public static List<string> Notices(string central, string user, bool markSeen)
        {
            var res = new List<string>();
            if (string.IsNullOrEmpty(central) || !Directory.Exists(TeamDir(central))) return res;
            var reqs = ReadRequests(central);
            int openForMe = reqs.Count(r => r.To == user && r.State == "mo");
            if (openForMe > 0)
                res.Add(openForMe + " yêu cầu mượn đang chờ anh cấp (TTYEUCAU): "
                    + string.Join(", ", reqs.Where(r => r.To == user && r.State == "mo").Select(r => r.From).Distinct()));
            foreach (var r in reqs.Where(r => r.From == user && r.State != "mo"))
            {
                var key = central + "|" + r.Id + "|" + r.State;
                // Each answered request is shown once per process for each state. The key includes
                // the central path and state, so a new state is shown again. With markSeen false
                // nothing is remembered.
                lock (seenAnswers) { if (seenAnswers.Contains(key)) continue; if (markSeen) seenAnswers.Add(key); }
                res.Add(r.To + " " + r.StateText + " yêu cầu mượn " + r.Items.Count
                    + " mục của anh" + (r.State == "cap" ? " — DONGBO để lấy bản mới rồi sửa." : (r.Note.Length > 0 ? ": " + r.Note : ".")));
            }
            return res;
        }
        #endregion

        #region bản lưu chuỗi phiên bản của trung tâm
        public const int MaxBackups = 20;   // giữ tối đa 20 bản lưu trong banluu/ (cũ hơn xoá khi sao lưu)

        public static string BackupDir(string central) => Path.Combine(TeamDir(central), "banluu");

        /// <summary>Đường dẫn bản lưu của phiên bản ver (vNNNN.dwg).</summary>
        private static string BackupPath(string central, int ver) =>
            Path.Combine(BackupDir(central), "v" + ver.ToString("0000", CI) + ".dwg");

        /// <summary>Sao lưu trung tâm thành bản lưu của phiên bản ver.</summary>
        public static void Backup(string central, int ver)
        {
            if (!File.Exists(central)) return;
            Directory.CreateDirectory(BackupDir(central));
            WithRetry(() => File.Copy(central, BackupPath(central, ver), true));
            // giữ MaxBackups bản mới nhất
            var all = Backups(central);
            // Backups are ordered by version. All but the newest MaxBackups are deleted, e.g. 23
            // files delete versions at positions 1 to 3. Delete failures leave the file in place.
            foreach (var b in all.Take(Math.Max(0, all.Count - MaxBackups)))
                try { File.Delete(b.Value); } catch { }
        }

        /// <summary>(ver, file) các bản lưu, cũ → mới.</summary>
        public static List<KeyValuePair<int, string>> Backups(string central)
        {
            var res = new List<KeyValuePair<int, string>>();
            var dir = BackupDir(central);
            if (!Directory.Exists(dir)) return res;
            foreach (var f in Directory.GetFiles(dir, "v*.dwg"))
            {
                var name = Path.GetFileNameWithoutExtension(f);   // v0007
                // File names whose suffix isn't an integer are ignored, e.g. "vtmp.dwg".
                if (int.TryParse(name.Substring(1), NumberStyles.Integer, CI, out int v))
                    res.Add(new KeyValuePair<int, string>(v, f));
            }
            return res.OrderBy(k => k.Key).ToList();
        }

        /// <summary>Khôi phục trung tâm về bản lưu ver: lưu bản hiện tại, chép đè, ghi log thành
        /// phiên bản mới, cất owners.tsv sang tệp có dấu thời gian.</summary>
        public static string Restore(string central, string user, int ver, out int newVer)
        {
            newVer = 0;
            var f = Backups(central).FirstOrDefault(k => k.Key == ver).Value;
            if (f == null) return "Không có bản lưu phiên bản " + ver + ".";
            // All restore steps run under the sync lock, which is released by the using block even
            // on an exception.
            using (var l = Lock(central, user, out string who))
            {
                if (l == null) return (who ?? "người khác") + " đang đồng bộ — thử lại sau.";
                int cur = CentralVersion(central);
                var tmp = central + ".khoiphuc.tmp.dwg";
                // The backup is copied to a temporary file first, so the backup file isn't held
                // open while the central file is overwritten, and Backup's pruning below may
                // delete it.
                WithRetry(() => File.Copy(f, tmp, true));
                // The current central file is saved as a backup of its current version before it
                // is overwritten, so the restore itself can be undone.
                Backup(central, cur);                                // bản hiện tại cũng vào bản lưu
                File.Copy(tmp, central, true);
                try { File.Delete(tmp); } catch { }
                // A restore always produces a new, higher version rather than reusing the old
                // number, so copies based on intermediate versions can detect it through
                // RestoredAfter.
                newVer = cur + 1;
                AppendLog(central, new TeamLogEntry
                {
                    Ver = newVer, Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI), User = user,
                    Note = RestoreMark + ver + " (bản " + cur + " lưu vào bản lưu)",
                });
                // After a restore, ownership starts empty. The old owners file is moved aside
                // under a local-time name instead of being deleted.
                var of = Path.Combine(TeamDir(central), "owners.tsv");
                if (File.Exists(of))
                    WithRetry(() => File.Move(of, Path.Combine(TeamDir(central),
                        "owners_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CI) + ".tsv")));
                // Both caches are cleared because the files behind them changed or disappeared.
                lock (ownCache) ownCache.Clear();
                lock (logCache) logCache.Clear();
                return null;
            }
        }

        /// <summary>Sau baseVer có phiên bản do lệnh KHÔI PHỤC tạo ra không?</summary>
        public static TeamLogEntry RestoredAfter(List<TeamLogEntry> log, int baseVer) =>
            log.Where(e => e.Ver > baseVer && (e.Note ?? "").StartsWith(RestoreMark, StringComparison.Ordinal))
               .OrderBy(e => e.Ver).FirstOrDefault();

        /// <summary>Ghi chú của log do lệnh KHÔI PHỤC tạo (RestoreMark + phiên bản đích + " (bản " + cũ + " ...").</summary>
        public const string RestoreMark = "#KHOIPHUC ";
        #endregion
    }
}
