/*
 * Two interactive script commands written as iterators: each yields an Ask prompt, and the caller
 * puts the reply in c.R before the code goes on. The markup command reads the drawing's markups
 * once at the start. One key then chooses a single action: import, add, list, jump to the next
 * unfinished markup, change a state, delete finished markups or export them to CSV. The MLINE
 * style command works on the document's MLineStyles table and the shared mlStyle name. Its edits
 * to the document go through Ed.RunFn, which takes a do action and an undo action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using ACadSharp.Entities;
using ACadSharp.Objects;
using SkiaSharp;
using static Dalmerix.Studio.XrefCache;
namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ---- ĐÁNH DẤU (markup) ------
    static IEnumerable<Ask> MarkupCmd(ScriptCtx c)
    {
        // Every branch uses this snapshot except S, which reads the markups again after the pick.
        List<MarkupInfo> ms0 = Markups(c.Doc);
        for (Ask a = c.Key($"ĐÁNH DẤU ({ms0.Count}, {ms0.Count(m => m.State != 3)} chưa xong) [I nhập PDF / A thêm / L danh sách / N tới cái kế chưa xong / S trạng thái / X xóa cái đã xong / E xuất CSV]",
               "I A L N S X E", ms0.Count > 0 ? "N" : "I"); ;)
        {
            yield return a;
            if (c.R.None) yield break;
            // An empty reply falls back to the same default the prompt offered.
            string K = !string.IsNullOrEmpty(c.R.Key) ? c.R.Key : ms0.Count > 0 ? "N" : "I";
            if (K == "I") foreach (Ask aa in MarkupImportFlow(c, null)) yield return aa;
            else if (K == "A") foreach (Ask aa in MarkupAdd(c)) yield return aa;
            else if (K == "L")
            {
                c.Report("Đánh dấu review", ms0.Count == 0 ? "Bản vẽ chưa có đánh dấu." : string.Join("\n", ms0.Select(m => $"#{m.Num} [{MarkupStates[m.State]}] {m.Text.Replace("\n", " / ")}{(m.Author.Length > 0 ? " — " + m.Author : "")}")));
                c.Note($"Đánh dấu: {ms0.Count} ({string.Join(", ", Enumerable.Range(0, 4).Select(s => ms0.Count(m => m.State == s) + " " + MarkupStates[s]))})");
            }
            else if (K == "N")
            {
                // State 3 counts as finished here, in the prompt count and in X.
                List<MarkupInfo> todo = ms0.Where(x => x.State != 3).ToList();
                if (todo.Count == 0) { c.Note("Mọi đánh dấu đã xong"); yield break; }
                // markup_cur holds the number of the markup last visited, so repeated N calls step
                // forward through the list.
                int last = (int)c.Mem("markup_cur", 0d);
                // This takes the first unfinished markup in list order whose number is above the
                // last one, or wraps to the first. With unfinished 2, 5, 9 and last 5 it picks 9;
                // with last 9 it wraps to 2.
                MarkupInfo m = todo.FirstOrDefault(t => t.Num > last) ?? todo[0]; c.SetMem("markup_cur", m.Num);
                if (m.Box != null)
                {
                    // The margin is 60% of the box's larger side plus one unit. A 10 by 4 box
                    // gives w = 7, so the view extends 7 past each edge.
                    double w = Math.Max(m.Box[2] - m.Box[0], m.Box[3] - m.Box[1]) * .6 + 1;
                    c.ZoomWindow(m.Box[0] - w, m.Box[1] - w, m.Box[2] + w, m.Box[3] + w);
                }
                c.SetSelection(m.Ents);
                c.Note($"#{m.Num} [{MarkupStates[m.State]}] {m.Text.Replace("\n", " / ")}{(m.Author.Length > 0 ? " — " + m.Author : "")}  (MARKUP S đổi trạng thái)");
            }
            else if (K == "S")
            {
                // The validator returns null to accept an entity and a message to reject it.
                yield return c.Pick("chọn đánh dấu", e => Kx.Has(e, MarkupApp) ? null : "không phải đánh dấu", null, null);
                if (c.R.None || c.R.Ent == null) yield break;
                // Value 1 of the MarkupApp data serves as the markup's id. Any entity with the
                // same id resolves to the same markup, so picking any of its parts works.
                string id = Convert.ToString(Kx.Values(c.R.Ent, MarkupApp)[1]);
                MarkupInfo m = Markups(c.Doc).FirstOrDefault(q => q.Ents.Any(e => Convert.ToString(Kx.Values(e, MarkupApp)[1]) == id)); if (m == null) yield break;
                yield return c.Key($"#{m.Num} đang \"{MarkupStates[m.State]}\" → [N chưa xem / Q câu hỏi / R cần xem xét / D đã xong]", "N Q R D", "D");
                // Q maps to 1, R to 2 and N to 0; D or any other key gives 3.
                if (c.R.None) yield break; int ns = c.R.Key == "Q" ? 1 : c.R.Key == "R" ? 2 : c.R.Key == "N" ? 0 : 3;
                SetMarkupState(c.Ed, m, ns); c.Note($"#{m.Num} → {MarkupStates[ns]}");
            }
            else if (K == "X")
            { var done = ms0.Where(m => m.State == 3).ToList();
              // Deleting removes every entity of each finished markup in one call.
              if (done.Count == 0) c.Note("Không có đánh dấu đã xong");
              else { c.Ed.Delete(done.SelectMany(m => m.Ents).ToList()); c.Note($"Đã xóa {done.Count} đánh dấu đã xong"); }
            }
            else if (K == "E")
            {
                if (ms0.Count == 0) c.Note("Chưa có đánh dấu");
                else {
                    // host is null when the drawing has no file path.
                    string host = HostPath(c.Doc);
                    string dir = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
                    // DALMERIX_OUTDIR takes priority. Otherwise the file goes beside the drawing, or
                    // to Documents when the drawing has no path.
                    if (string.IsNullOrWhiteSpace(dir)) dir = host == null ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(host);
                    // For example, C:\p\A.dwg gives C:\p\A_DanhDau.csv.
                    string dst = Path.Combine(dir, (host == null ? "BanVe" : Path.GetFileNameWithoutExtension(host)) + "_DanhDau.csv");
                    // This quotes a CSV field. It doubles inner quotes, treats null as empty and
                    // turns line breaks into a literal \n, so each record stays on one line.
                    Func<string, string> q = s => "\"" + (s ?? "").Replace("\"", "\"\"").Replace("\n", "\\n") + "\"";
                    var sb = new System.Text.StringBuilder("Số,Trạng thái,Loại,Nội dung,Người,Thời điểm,Nguồn,X,Y\r\n");
                    // X and Y are the centre of the box. Without a box, the lone comma leaves both
                    // columns empty.
                    foreach (MarkupInfo m in ms0) sb.Append($"{m.Num},{q(MarkupStates[m.State])},{q(m.Type)},{q(m.Text)},{q(m.Author)},{q(m.Date)},{q(m.Source)},{(m.Box == null ? "," : F((m.Box[0] + m.Box[2]) / 2) + "," + F((m.Box[1] + m.Box[3]) / 2))}\r\n");
                    // UTF8Encoding(true) writes a byte-order mark, so readers can detect UTF-8. A
                    // write failure becomes a note instead of an exception.
                    try { File.WriteAllText(dst, sb.ToString(), new System.Text.UTF8Encoding(true)); c.Note($"Đã xuất {ms0.Count} đánh dấu → {dst}"); }
                    catch (Exception e) { c.Note("Lỗi ghi: " + e.Message); }
                }
            }
            yield break;
        }
    }

    // KIỂU MLINE (MLSTYLE)
    // Kiểu mới viết dict + chọn làm hiện hành.
    static IEnumerable<Ask> MlStyleCmd(ScriptCtx c)
    {
        var d = c.Doc;
        if (d.MLineStyles == null) { c.Note("Bản vẽ không có bảng kiểu MLINE."); yield break; }
        // The current style is the one named by mlStyle, or else the first in the table. It is
        // null when the table is empty.
        MLineStyle cur; if (!d.MLineStyles.TryGet(mlStyle, out cur)) cur = d.MLineStyles.FirstOrDefault();
        for (Ask aa = c.Key("KIỂU MLINE (hiện hành " + (cur?.Name ?? "-") + ") [? danh sách / N mới / C đặt hiện hành / D mô tả / F tô nền / J nét nối / S nắp vuông]", "? N C D F J S", "?"); ;)
        { yield return aa;
            // A null key means the prompt was cancelled.
            string K = c.R.Key; if (K == null) yield break;
            if (K == "?") { c.Report("Kiểu MLINE", string.Join("\n", d.MLineStyles.Select(s => (s == cur ? "* " : "  ") + s.Name + " (" + string.Join(", ", s.Elements.Select(el => F(el.Offset))) + ")" + (string.IsNullOrEmpty(s.Description) ? "" : " — " + s.Description)))); yield break; }
            if (K == "N")
            { Ask aN = c.Text("tên kiểu mới", "TUONG220", true); yield return aN;
                // An empty name cancels the command, and an existing name is refused.
                string nm = (c.R.Text ?? "").Trim(); if (nm.Length == 0) yield break;
                MLineStyle ex; if (d.MLineStyles.TryGet(nm, out ex)) { c.Note("Đã có kiểu " + nm + "."); yield break; }
                Ask aj = c.Text("phần tử (offset[,màu ACI] cách nhau ';' — vd. 0.5;-0.5 hoặc 110,1;-110,1) <chép " + (cur?.Name ?? "Standard") + ">", "", true); yield return aj;
                // Flags, angles and fill colour are copied from the current style when there is
                // one.
                var st = new MLineStyle(nm) { Description = "Lorlefen" };
                if (cur != null) { st.Flags = cur.Flags; st.StartAngle = cur.StartAngle; st.EndAngle = cur.EndAngle; st.FillColor = cur.FillColor; }
                string spec = (c.R.Text ?? "").Trim();
                // An empty spec clones the current style's elements. With no current style, the
                // empty spec splits into one empty segment, which fails to parse and stops the
                // command.
                if (spec.Length == 0 && cur != null) foreach (var el in cur.Elements) st.AddElement(el.Clone());
                else foreach (string seg in spec.Split(';'))
                    { string[] p = seg.Split(',');
                        if (!double.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double off)) { c.Note("Phần tử sai: " + seg); yield break; }
                        var el = new MLineStyle.Element { Offset = off }; int aci;
                        // A colour is set only for ACI values 1 to 255. For "110,1;-110,1" this
                        // gives elements at offsets 110 and -110, both with colour 1.
                        if (p.Length > 1 && int.TryParse(p[1].Trim(), out aci) && aci > 0 && aci < 256) el.Color = new ACadSharp.Color((short)aci);
                        st.AddElement(el); }
                if (!st.Elements.Any()) { c.Note("Kiểu cần ít nhất một phần tử."); yield break; }
                // The undo action removes the style by name.
                c.Ed.RunFn("MLSTYLE " + nm, () => d.MLineStyles.Add(st), () => d.MLineStyles.Remove(st.Name));
                // Setting mlStyle makes the new style current.
                mlStyle = nm; c.Note("Đã tạo kiểu MLINE " + nm + " (" + st.Elements.Count() + " phần tử: " + string.Join(", ", st.Elements.Select(el => F(el.Offset))) + ") — đặt hiện hành cho MLINE."); yield break; }
            // Every remaining option acts on the current style.
            if (cur == null) yield break;
            if (K == "C")
            { yield return c.Text("tên kiểu <" + cur.Name + ">", cur.Name, true);
                // Only the mlStyle field changes here, not through RunFn.
                string F0 = (c.R.Text ?? "").Trim(); MLineStyle m; if (!d.MLineStyles.TryGet(F0, out m)) { c.Note("Không có kiểu " + F0 + "."); yield break; } mlStyle = m.Name; c.Note("Kiểu MLINE hiện hành: " + m.Name + "."); yield break; }
            // The old description is captured before the change so the undo action can restore it.
            if (K == "D") { Ask aj = c.Text("mô tả", cur.Description ?? "", true); yield return aj; var desc = c.R.Text ?? ""; var old = cur.Description;
                c.Ed.RunFn("MLSTYLE mô tả", () => { cur.Description = desc; c.Ed.Redraw(); }, () => { cur.Description = old; c.Ed.Redraw(); });
                c.Note("Đã đổi mô tả kiểu " + cur.Name + "."); yield break; }
            // S switches both square caps as one flag set.
            var fl = K == "F" ? MLineStyleFlags.FillOn : K == "J" ? MLineStyleFlags.DisplayJoints : (MLineStyleFlags.StartSquareCap | MLineStyleFlags.EndSquareCap);
            // When all bits of fl are set they are cleared; otherwise all are set. With only
            // StartSquareCap on, S turns both caps on.
            MLineStyleFlags f0 = cur.Flags, nf = (f0 & fl) == fl ? f0 & ~fl : f0 | fl;
            var cs = cur;
            // The do and undo actions each redraw after setting the flags.
            c.Ed.RunFn("MLSTYLE " + K, () => { cs.Flags = nf; c.Ed.Redraw(); }, () => { cs.Flags = f0; c.Ed.Redraw(); });
            c.Note("Kiểu " + cur.Name + ": " + (K == "F" ? "tô nền" : K == "J" ? "nét nối ở đỉnh" : "nắp vuông hai đầu") + ((nf & fl) == fl ? " BẬT" : " TẮT") + "."); yield break; }
    }
}
