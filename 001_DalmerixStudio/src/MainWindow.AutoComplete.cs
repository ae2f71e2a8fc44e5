/*
 * Drives two command-search features over the same command data: the autocomplete popup under the
 * command box and the QuickFind list, plus a lookup of where a command sits in the ribbon or
 * menus. Autocomplete filters AcSource items by prefix and then by substring or accent-stripped
 * label, ranking by counts from the usage dictionary (fed by CountUsage) plus CmdStats. QuickFind
 * builds one deduplicated FindItem list from UI commands, the catalog, WinCmds and script
 * commands, caches it with the language flag, and RankFind scores it per query. FindLookup and
 * BuildWhere rebuild their cached tables when Lang.En no longer matches the flag stored with the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Objects;
using Color = Avalonia.Media.Color;

namespace Dalmerix.Studio
{
    public sealed partial class MainWindow : Window
    {
        // ── AutoComplete (giống AutoCAD): không phân biệt hoa thường, bỏ dấu TV ──
        static string Plain(string s)
        {
            // Decomposes to FormD so diacritics become separate marks that are dropped; đ/Đ have
            // no decomposition, so they are mapped by hand. Example: "Đường" gives "DUONG". Null
            // is treated as empty.
            var f = (s ?? "").Normalize(NormalizationForm.FormD); var sb = new StringBuilder();
            foreach (char ch in f)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch == 'đ' ? 'd' : ch == 'Đ' ? 'D' : ch);
            return sb.ToString().ToUpperInvariant();
        }

        void UpdateAutoComplete()
        {
            if (acPopup == null) return;
            string t = (CmdBox.Text ?? "").Trim();
            // Flags input that looks like a coordinate or value, such as "@10,5", "<45", "-3" or
            // ".5"; a sign counts only when a digit follows, so "-LA" still gets suggestions.
            bool numeric = t.Length > 0 && (char.IsDigit(t[0]) || t[0] == '@' || t[0] == '#' || t[0] == '.'
                                            || t[0] == '<' || t[0] == '(' || t[0] == '!'
                                            || ((t[0] == '-' || t[0] == '+') && t.Length > 1 && char.IsDigit(t[1])));
            // A space means arguments are being typed, so the popup closes as it does for empty,
            // numeric or raw-text input.
            if (Ed == null || !Ctl.IsIdle || t.Length == 0 || numeric || Ctl.WantsRawText || t.Contains(" "))
                { CloseAc(); return; }
            string tn = Plain(t);
            var all = AcSource();
            // Score adds this session's usage count to the CmdStats count for the same Id.
            Func<AcItem, int> use = i => (usage.TryGetValue(i.Id, out int v) ? v : 0) + CmdStats.Count(i.Id);  // ưu tiên lệnh hay dùng
            // Prefix hits: an exact match sorts first, then more-used, then shorter, then ordinal
            // text, so typing "C" favours a frequently used command over an unused shorter one.
            var starts = all.Where(i => i.Typed.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                            .OrderBy(i => i.Typed.Equals(t, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenByDescending(use).ThenBy(i => i.Typed.Length).ThenBy(i => i.Typed, StringComparer.Ordinal);
            // Substring and accent-free label matches run only from two characters on; several
            // items sharing an Id collapse to the Primary one, else the shortest Typed.
            var fuzzy = (t.Length >= 2
                      ? all.Where(i => !i.Typed.StartsWith(t, StringComparison.OrdinalIgnoreCase)
                                     && (i.Typed.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0 || Plain(i.Label).Contains(tn)))
                           .OrderByDescending(use).ThenBy(i => i.Typed, StringComparer.Ordinal)
                      : Enumerable.Empty<AcItem>())
                      .GroupBy(i => i.Id).Select(g => g.OrderByDescending(i => i.Primary).ThenBy(i => i.Typed.Length).First());
            // Prefix hits come first in the concatenation, so the second grouping keeps them and
            // drops fuzzy duplicates of the same Id; at most 14 rows are shown.
            var matches = starts.Concat(fuzzy).GroupBy(i => i.Id).Select(g => g.First()).Take(14).ToList();
            if (matches.Count == 0) { CloseAc(); return; }
            // acShown stays in the same order as the rows so a list index maps back to its item;
            // AcMove clamps against its count.
            acShown = matches;
            acList!.ItemsSource = matches.Select(i =>
            {
                var grid = new DockPanel();
                var cmd = new TextBlock { Text = i.Typed, Width = 120, FontFamily = UiFont.Mono, Foreground = Brushes.White };
                DockPanel.SetDock(cmd, Dock.Left);
                grid.Children.Add(cmd);
                grid.Children.Add(new TextBlock { Text = Lang.T(i.Label), Foreground = new SolidColorBrush(Color.FromRgb(154, 166, 178)), TextTrimming = TextTrimming.CharacterEllipsis });
                return grid;
            }).Cast<Control>().ToList();
            // Preselecting the first row lets Enter run the top suggestion without arrow keys.
            acList.SelectedIndex = 0;
            acPopup.IsOpen = true;
        }
        void AcMove(int d)
        {
            if (!AcOpen || acShown.Count == 0) return;
            // Clamped to the list bounds: with 5 rows at index 4, moving +1 stays at 4.
            int n = acList!.SelectedIndex + d;
            acList.SelectedIndex = Math.Max(0, Math.Min(acShown.Count - 1, n));
            try { acList.ScrollIntoView(acList.SelectedIndex); } catch {}
        }
        /// <summary>
        /// A Windows command is known when its first field equals the text or any space-separated
        /// name in its third field does, ignoring case.
        /// </summary>
        internal static bool RunWinCmdKnown(string t)
            => !string.IsNullOrEmpty(t) && WinCmds.Any(c => string.Equals(c[0], t, StringComparison.OrdinalIgnoreCase) || c[2].Split(' ').Any(a => string.Equals(a, t, StringComparison.OrdinalIgnoreCase)));

        void RunSuggestion(AcItem it)
        {
            // The popup closes and the box clears before Send, so the sent text is not
            // re-suggested.
            CloseAc();
            CmdBox.Text = "";
            Send(it.Typed);  // dùng chữ TV người dùng gõ — KHÔNG chuyển ID nội bộ
            CmdBox.Focus();
        }

        /// <summary>
        /// Returns true only when a suggestion was run; false leaves Enter to the caller's normal
        /// handling.
        /// </summary>
        bool AcEnter() { if (!AcOpen) return false; var sel = SelectedAc(); if (sel == null) return false; string txt = (CmdBox.Text ?? "").Trim();
                         if (EditController.Alias(txt) != null || RunWinCmdKnown(txt)) { CloseAc(); return false; }   // gõ đúng một lệnh còn nhớ → trả lệnh, đừng bắt nhầm gợi ý đầu danh sách
                         RunSuggestion(sel); return true; }

        void CountUsage(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return;
            // Counts are keyed by the alias target when one exists, otherwise by the trimmed
            // upper-case text, so "line " and "LINE" share a key.
            string k = EditController.Alias(t.Trim()) ?? t.Trim().ToUpperInvariant();
            usage[k] = (usage.TryGetValue(k, out int c) ? c : 0) + 1;
        }

        // ══════════════ QuickFind: tìm lệnh + mục add-in menu ══════════════

        internal bool FindOpen => findBox != null && findBox.IsVisible;
        internal List<string> FindResultIds => findShown.Select(i => i.Id).ToList();
        internal int FindSourceCount => FindSource().Count;
        /// <summary>
        /// Sets the query text and moves the caret to its end, as if typed.
        /// </summary>
        internal void FindType(string q) { if (findText != null) { findText.Text = q; findText.CaretIndex = (q ?? "").Length; } }
        internal int FindSelectedIndex => findList == null ? -1 : findList.SelectedIndex;

        /// <summary>
        /// Splits on space, comma and slash and keeps only tokens of letters, digits, '_', '-' or
        /// '.', upper-cased: "l, line/x?" gives ["L","LINE"].
        /// </summary>
        static string[] TypedNames(string t) => (t ?? "").Split(new[] { ' ', ',', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(a => a.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')).Select(a => a.ToUpperInvariant()).ToArray();

        List<FindItem> FindSource()
        {
            // Cached until the language flag flips, because labels come from Lang.T.
            if (findAll != null && findAllEn == Lang.En) return findAll;   // Lang.T theo ngôn ngữ — đổi EN↔VI dựng lại
            LoadCatalog(); BuildWhere();
            var lst = new List<FindItem>();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);     // mỗi id MỘT mục thắng
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first non-empty description for a code wins.
            var catDesc = new Dictionary<string, string>(StringComparer.Ordinal);   // mã catalog → mô tả
            foreach (var c in Catalog)
                if (!string.IsNullOrEmpty(c.Desc) && !catDesc.ContainsKey(c.Code)) catDesc[c.Code] = c.Desc;
            void Add(FindItem it, string extra)
            {
                // Empty or already-claimed ids are skipped, so the earliest source for an id wins.
                if (string.IsNullOrEmpty(it.Id) || ids.Contains(it.Id)) return;
                if (it.Al == null) it.Al = TypedNames(it.Typed);
                // Items without extra text (every source except UI commands) are dropped when
                // their id, or all of their typed names, are already taken; the first item is
                // always admitted.
                if (lst.Count > 0 && extra == null && (names.Contains(it.Id) || (it.Al.Length > 0 && it.Al.All(names.Contains)))) return;
                ids.Add(it.Id);
                foreach (var s in it.Al) names.Add(s);
                if (!it.Id.Contains(":")) names.Add(it.Id);   // id '::' (vd LINETYPE::DASHED) không phải tên trần
                // Accent-stripped label and search text are precomputed for RankFind; extra (the
                // UI label and English name) only feeds PRest.
                it.PLabel = Plain(it.Label); it.PRest = Plain(it.Tip + " " + extra + " " + it.Id + " " + it.Typed);
                lst.Add(it);
            }
            // Source order sets priority: UI commands, then catalog, WinCmds and script commands.
            foreach (var id in uiOrder)
            {
                if (!UiCmds.TryGetValue(id, out var u)) continue;
                if (id.StartsWith("CTX_", StringComparison.Ordinal) || id.StartsWith("LANG_", StringComparison.Ordinal)) continue;
                string tip = !string.IsNullOrEmpty(u.Tip) ? u.Tip : (catDesc.TryGetValue(id, out string d) ? d : "");
                Add(new FindItem { Id = id, Label = LabelOf(id), Typed = u.Typed, Tip = tip, Icon = u.Icon }, u.Label + " " + u.En);
            }
            foreach (var c in Catalog) Add(new FindItem { Id = c.Code, Label = Lang.T(c.Name), Typed = c.Typed, Tip = c.Desc, Icon = c.Icon }, null);
            foreach (var x in WinCmds) Add(new FindItem { Id = x[0], Label = Lang.T(x[1]), Typed = x[2], Tip = "", Icon = "" }, null);
            var als = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Inverts alias pairs into target → aliases, so a script command shows its aliases as
            // typed names, or its own key when it has none.
            foreach (var p in ScriptCmds.AliasPairs) { if (!als.TryGetValue(p.Value, out var l)) als[p.Value] = l = new List<string>(); l.Add(p.Key); }
            foreach (var kv in ScriptCmds.All)
            {
                string typed = als.TryGetValue(kv.Key, out var l) ? string.Join(" ", l) : kv.Key;
                Add(new FindItem { Id = kv.Key, Label = Cap(Lang.T(kv.Value.Label ?? kv.Key)), Typed = typed, Tip = catDesc.TryGetValue(kv.Key, out string d) ? d : "", Icon = "" }, null);
            }
            findById = new Dictionary<string, FindItem>(StringComparer.OrdinalIgnoreCase);
            findByAlias = new Dictionary<string, FindItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in lst)
            {
                findById[it.Id] = it;
                // The first item claiming an alias keeps it.
                foreach (var s in it.Al) if (!findByAlias.ContainsKey(s)) findByAlias[s] = it;
            }
            findAll = lst; findAllEn = Lang.En;
            return lst;
        }

        FindItem? FindLookup(string idOrTyped)
        {
            if (string.IsNullOrEmpty(idOrTyped)) return null;
            FindSource();    // nạp id bảng; nạp TRƯỚC lần tra (thắng/thua theo id đã ghi lúc dựng)
            // Tries id, then typed alias, then EditController.Alias, stripping a "UI:" prefix
            // before the id lookup.
            if (findById!.TryGetValue(idOrTyped, out var it) || findByAlias!.TryGetValue(idOrTyped, out it)) return it;
            string a = EditController.Alias(idOrTyped);   // bí danh
            return a != null && findById.TryGetValue(a.StartsWith("UI:") ? a.Substring(3) : a, out it) ? it : null;
        }

        // ── Vị trí trên giao diện (console / tìm nhanh: "nó nằm đâu") — dựng 1 lần, đổi ngữ dựng lại.

        void BuildWhere()
        {
            // Skips the rebuild only when both caches exist for the current language.
            if (ribbonWhere != null && findAllEn == Lang.En && findAll != null) return;
            var rw = new Dictionary<string, Tuple<int, string>>(StringComparer.Ordinal);
            // A ribbon tab is an array whose first entry names the tab and whose later entries are
            // panels, each led by its name; the first location found for an id wins, and the tab
            // index is kept for TabAllowed.
            for (int r = 0; r < UiLayout.RibbonDef.Length; r++)
            {
                var tab = UiLayout.RibbonDef[r];
                foreach (var panel in tab.Skip(1))
                    foreach (var a in panel.Skip(1)) foreach (var id in UiLayout.ColumnIds(a))
                        if (!rw.ContainsKey(id)) rw[id] = Tuple.Create(r, Lang.T(tab[0][0]) + " › " + Lang.T(panel[0]));
            }
            // Context tabs are stored with index -1, which WhereOf reports as shown only on
            // selection.
            foreach (var tab in UiLayout.AllContextTabs)   // thẻ lệnh ngữ cảnh — chỉ hiện khi chọn đối tượng
                foreach (var panel in tab.Skip(1))
                    foreach (var a in panel.Skip(1)) foreach (var id in UiLayout.ColumnIds(a))
                        if (!rw.ContainsKey(id)) rw[id] = Tuple.Create(-1, Lang.T(tab[0][0]) + " › " + Lang.T(panel[0]));
            var mw = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var m in UiLayout.MenuDef)
            {
                // Underscores are removed from the menu name; cols holds the current "#" heading,
                // and "-" clears it.
                string mn = Lang.T(m[0].Replace("_", "")), cols = null;
                foreach (var a in m.Skip(1))
                {
                    if (a == "-") { cols = null; continue; }
                    if (a.StartsWith("#")) { cols = Lang.T(a.Substring(1)); continue; }
                    if (a.StartsWith("@")) continue;
                    if (a.StartsWith(">"))   // ">Nhãn:Tiền_tố*" — nhánh nguyên cục dựng theo bảng, không liệt trần
                    {
                        int ci = a.IndexOf(':');
                        // Needs at least one label character before ':'; ">Ab:X_*" gives label
                        // "Ab" and prefix "X_", mapping every uiOrder id starting with "X_" not
                        // already placed.
                        if (ci < 2) continue;
                        string sub = Lang.T(a.Substring(1, ci - 1));
                        string pref = a.Substring(ci + 1).TrimEnd('*');
                        foreach (var id in uiOrder) if (pref.Length > 0 && id.StartsWith(pref, StringComparison.Ordinal) && !mw.ContainsKey(id))
                                mw[id] = mn + " › " + (cols != null ? cols + " › " : "") + sub;
                        continue;
                    }
                    // Plain entries are ids placed under the menu and current heading.
                    if (!mw.ContainsKey(a)) mw[a] = mn + (cols != null ? " › " + cols : "");
                }
            }
            ribbonWhere = rw; menuWhere = mw;
        }

        internal string WhereOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (ribbonWhere == null) BuildWhere();
            if (ribbonWhere.TryGetValue(id, out var w))
            {
                // Context-tab ids get a selection note; tabs hidden in the current workspace get
                // the workspace name appended.
                if (w.Item1 < 0) return Lang.T("Thẻ ") + w.Item2 + Lang.T(" (hiện khi chọn đối tượng)");
                string WW = Lang.T("Thẻ ") + w.Item2;
                if (!TabAllowed(w.Item1)) WW += Lang.T(" · thẻ đang ẩn ở không gian ") + Lang.T(wsName);
                return WW;
            }
            // Falls back to the menu location, or null when the id appears in neither.
            return menuWhere.TryGetValue(id, out var mg) ? (Lang.T("Menu ") + mg) : null;
        }

        static bool WordStart(string hay, string t)
        { for (int k = hay.IndexOf(t, StringComparison.Ordinal); k >= 0; k = hay.IndexOf(t, k + 1, StringComparison.Ordinal)) if (k == 0 || !char.IsLetterOrDigit(hay[k - 1])) return true; return false; }

        // Bỏ dấu hai phía: gõ có dấu phải tìm được lệnh viết không dấu.
        internal static List<FindItem> RankFind(List<FindItem> src, string q, Func<FindItem, int> used, int max)
        {
            // u is the raw upper-cased query, f the accent-stripped one, fs f without spaces, so
            // "dim linear" can still hit a joined alias.
            q = (q ?? "").Trim(); string u = q.ToUpperInvariant(); string f = Plain(q); string fs = f.Replace(" ", "");
            string[] toks = f.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sc = new List<KeyValuePair<int, FindItem>>();
            if (toks.Length == 0) return new List<FindItem>();
            foreach (var it in src)
            {
                // An exact alias hit scores 1000 minus its position (capped at 9), so a command
                // whose first alias matches outranks one matching a later alias.
                int r = 0, k = Array.IndexOf(it.Al, u);
                if (k < 0 && fs != u) k = Array.IndexOf(it.Al, fs);
                if (k >= 0) r = 1000 - Math.Min(k, 9);
                else if (it.PLabel == f) r = 980;
                else if (string.Equals(it.Id, u, StringComparison.OrdinalIgnoreCase)) r = 960;
                else
                {
                    int best = int.MaxValue;
                    foreach (var a in it.Al) if (a.StartsWith(u, StringComparison.Ordinal) && a.Length < best) best = a.Length;
                    // Alias-prefix score is 820 less the shortest matching alias's extra length,
                    // floored at 780: "CI" against "CIRCLE" gives 816.
                    if (best < int.MaxValue) r = 820 - Math.Min(40, best - u.Length);
                }
                if (r == 0)
                {
                    // Label tiers: prefix 740, every token at a word start 640, every token
                    // contained 540, tokens found in label or rest 320.
                    if (it.PLabel.StartsWith(f, StringComparison.Ordinal)) r = 740;
                    else if (toks.All(t => WordStart(it.PLabel, t))) r = 640;
                    else if (toks.All(t => it.PLabel.Contains(t))) r = 540;
                    // bao hàm trên Tip/id/Typed — chỉ khi gõ từ 2 ký tự
                    else if (f.Length >= 2 && toks.All(t => it.PLabel.Contains(t) || it.PRest.Contains(t))) r = 320;
                }
                // Usage bonus is 18·log2(1+n) capped at 80: n=1 gives 18, n=15 gives 72, n=31
                // would give 90 and is held at 80.
                if (r != 0) { int n = used(it); if (n > 0) r += Math.Min(80, (int)(18 * Math.Log(1 + n, 2))); sc.Add(new KeyValuePair<int, FindItem>(r, it)); }
            }
            // Ties favour shorter labels, then ordinal label order.
            return sc.OrderByDescending(k => k.Key).ThenBy(k => k.Value.Label.Length).ThenBy(k => k.Value.Label, StringComparer.Ordinal)
                     .Take(max).Select(k => k.Value).ToList();
        }

        int UsedOf(FindItem it)
        {
            // Takes the highest usage count among the id and its aliases, and separately the
            // highest CmdStats count, then adds them.
            int u = usage.TryGetValue(it.Id, out int v) ? v : 0;
            foreach (var a in it.Al) if (usage.TryGetValue(a, out int w) && w > u) u = w;
            int n = CmdStats.Count(it.Id);
            foreach (var a in it.Al) n = Math.Max(n, CmdStats.Count(a));
            return u + n;
        }

        // Mặc định: lệnh của người dùng — dùng gần đây + dùng nhiều nhất + vài lệnh vẽ thường gặp.
        List<FindItem> FindDefault()
        {
            var getting = new List<FindItem>();
            // Recent commands come first, then the most used, then a fixed drawing set; ids that
            // FindLookup cannot resolve are dropped, duplicates skipped, and the list stops at 14.
            foreach (string id in recentCmds.Concat(CmdStats.Top(RecentMax).Select(kv => kv.Key))
                                             .Concat(new[] { "LINE", "PLINE", "CIRCLE", "MOVE", "COPY", "TRIM", "OFFSET", "WALL", "DOOR", "DLI", "HATCH", "PLOT", "LA", "MATCHPROP" }))
            { var it = FindLookup(id); if (it != null && !getting.Contains(it)) getting.Add(it); if (getting.Count >= 14) break; }
            return getting;
        }
    }
}
