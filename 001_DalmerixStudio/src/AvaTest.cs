/*
 * Two UI self-tests that drive a MainWindow and report each check through the Ok callback as a
 * pass flag and a message. BomonTest opens one drawing and then runs its checks in order: browser
 * leaves, viewport discipline keys, the BOMONSUA dialog with undo, discipline labels from file and
 * layer names, and a MAUKN save-and-apply round trip. Later checks depend on state left by earlier
 * ones, such as the KC discipline set before the dialog and the undo done only after results are
 * read. MemProbe opens and closes each file and logs memory snapshots at four stages.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Input;
using TorvoLia;

namespace Dalmerix.Studio;

static partial class AvaTest {
/// <summary>
/// If the drawing fails to open, one failed Ok is reported and the method returns; otherwise it
/// resets discipline to 0 and closes the tab at the end.
/// </summary>
static async Task BomonTest(MainWindow w, string dir, string dwg, System.Text.StringBuilder log,
Action<bool, string> Ok) {
bool opened = await w.OpenPath(dwg, false);
await Settle(w, 120000);
if (!opened || w.Doc == null) { Ok(false, "không mở được " + dwg); return; }
var doc = w.Doc;
Func<string, int> V = DisciplineView.IndexOf;
var storeys = Storeys.Get(KcCad.Load(doc, null)).Where(t => t.HasRegion).ToList();
var pb = w.Browser;
pb.Refresh();
var bmKeys = pb.Leaves.Keys.Where(k => k.StartsWith("bm_", StringComparison.Ordinal)).ToList();
// Uses index 3 when there are more than three storeys, otherwise the last; with two storeys this
// picks storeys[1].
var st3 = storeys.Count > 3 ? storeys[3] : storeys.Last();
string kCua = "bm_KT/CUA/" + st3.Name, kNl = "bm_KC/NOILUC/" + st3.Name;
string kCap = bmKeys.FirstOrDefault(k => k.StartsWith("bm_DN/CAP/", StringComparison.Ordinal));
int nKt = bmKeys.Count(k => k.StartsWith("bm_KT/"));
int nKc = bmKeys.Count(k => k.StartsWith("bm_KC/"));
int nDn = bmKeys.Count(k => k.StartsWith("bm_DN/"));
// Without both storey-specific leaves and some bm_DN/CAP/ key, no leaf is invoked and check (1)
// fails.
bool has = pb.Leaves.ContainsKey(kCua) && pb.Leaves.ContainsKey(kNl) && kCap != null;
// Tests whether the view centre lies strictly inside [x0, y0, x1, y1]; centre (5,5) in [0,0,10,10]
// passes, and a centre at x=10 fails.
Func<double[], bool> inBox = bx => {
var v = w.View.View;
return v.Cx > bx[0] && v.Cx < bx[2] && v.Cy > bx[1] && v.Cy < bx[3];
};
bool cua = false, nl = false, cap = false;
if (has) {
// The 100 ms delay after each leaf call lets the discipline and view change before they are read.
pb.Leaves[kCua](); await Task.Delay(100);
cua = w.Ed.Discipline == V("CUA") && inBox(new[] { st3.X0, st3.Y0, st3.X1, st3.Y1 });
pb.Leaves[kNl](); await Task.Delay(100);
nl = w.Ed.Discipline == V("NOILUC") && inBox(new[] { st3.X0, st3.Y0, st3.X1, st3.Y1 });
pb.Leaves[kCap!](); await Task.Delay(100);
// For the CAP leaf, it passes if any copy with Sys "C" contains the view centre once its box is
// shifted by (Dx, Dy).
var cw = DnCad.Copies(new DnCtx(w.Ed)).Where(c => c.Sys == "C").ToList();
cap = w.Ed.Discipline == V("CAP") && cw.Any(c => inBox(new[] { c.X0 + c.Dx, c.Y0 + c.Dy, c.X1 + c.Dx, c.Y1 + c.Dy }));
}
Ok(has && cua && nl && cap, "(1) cây Dự án theo bộ môn: Kiến trúc " + nKt + " / Kết cấu " + nKc + " / Điện nước " + nDn + " mục; "
+ kCua + " → khung + phóng tới tầng " + cua
+ "; " + kNl + " " + nl
+ "; " + kCap + " → khung mặt bằng hệ cấp nước " + cap);
var vps = DisciplineView.AllViewports(doc).ToList();
var kcVp = vps.FirstOrDefault(v => DisciplineView.KeyOf(v) == "KC");
// Counts viewports per non-null key; two KC viewports give KC → 2.
var byKey = vps.Select(DisciplineView.KeyOf).Where(k => k != null)
.GroupBy(k => k).ToDictionary(g => g.Key!, g => g.Count());
var kkD = kcVp != null ? DisciplineView.ForViewport(kcVp) : null;
// Requires the KC viewport state to be 2 for KT-TUONG and 1 for KT-NOITHAT.
bool dims = kkD != null && kkD("KT-TUONG") == 2 && kkD("KT-NOITHAT") == 1;
Ok(kcVp != null && dims && byKey.ContainsKey("KT") && byKey.ContainsKey("XAY")
&& byKey.ContainsKey("CUA") && byKey.Keys.Any(k => k == "DIEN" || k == "CAP" || k == "THOAT"),
"(3) khung nhìn tờ in mang bộ môn: " + string.Join(", ", byKey.OrderBy(kv => kv.Key).Select(kv => kv.Key + " " + kv.Value))
+ "; tờ kết cấu: tường KT nửa tông, đồ đạc ẩn " + dims);
// fz0 captures the frozen state of KT-TUONG before the dialog edits it, so it can later be
// compared with fz1 and with the state after undo.
w.SetDiscipline(V("KC"));
await Task.Delay(50);
bool fz0 = kcVp != null && kcVp.FrozenLayers.Any(l => l.Name == "KT-TUONG");
string? dlg = null;
// Once the dialog shows, it waits WheelWait and records the type name. It then sets the KT-TUONG
// mode to index 3 and row 0's class to the index of "D", presses ok, and closes the dialog if it
// is still visible. The hook is cleared after 400 ms so later dialogs are left alone.
AvaUi.DialogShown = async d => {
await Task.Delay(WheelWait);
dlg = d.GetType().Name;
var pKt = d.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(c => c.Name == "mode_KT-TUONG");
if (pKt != null) pKt.SelectedIndex = 3;
var pc = d.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(c => c.Name == "cls_0");
if (pc != null) pc.SelectedIndex = Array.IndexOf(DisciplineView.ClassCodes, "D");
await Task.Delay(50);
Press(Btn(d, "ok"));
if (d.IsVisible) d.Close();
};
w.Send("BOMONSUA");
await Task.Delay(400);
AvaUi.DialogShown = null;
if (!w.Ctl.IsIdle) w.Ctl.Escape();
DisciplineView.Overrides(doc).TryGetValue("KC", out var ov);
int iW = w.Ed.ModelCs.LayerNames.IndexOf("KT-TUONG");
bool modelHid = iW >= 0 && w.Ed.ModelCs.Scene.LayerHidden[iW];
bool fz1 = kcVp != null && kcVp.FrozenLayers.Any(l => l.Name == "KT-TUONG");
DisciplineView.Assigned(doc).TryGetValue("0", out var as0);
// Layer "0" must be assigned "D", show state 1 under KT and 0 under DIEN.
bool cls0 = as0 == "D"
&& DisciplineView.State(doc, V("KT"))("0") == 1 && DisciplineView.State(doc, V("DIEN"))("0") == 0;
// One undo must drop both the class assignment and the KC override; restStateKeep checks that the
// model layer is half-tone again, not hidden, and that the frozen flag matches fz0.
w.Ed.Undo();
await Task.Delay(100);
bool colU = !DisciplineView.Assigned(doc).ContainsKey("0");
bool restStateKeep = !DisciplineView.Overrides(doc).ContainsKey("KC")
&& kcVp != null && kcVp.FrozenLayers.Any(l => l.Name == "KT-TUONG") == fz0
&& iW >= 0 && !w.Ed.ModelCs.Scene.LayerHidden[iW] && w.Ed.ModelCs.Scene.AnyHalf
&& w.Ed.ModelCs.Scene.LayerHalf[iW];
Ok(dlg == "BomonDialog" && ov != null && ov.TryGetValue("KT-TUONG", out char chO) && chO == 'A'
&& modelHid && !fz0 && fz1
&& restStateKeep,
"(2) BOMONSUA (" + (dlg ?? "không hiện") + "): Kết cấu ▸ KT-TUONG → Ẩn — khung Mô hình ẩn "
+ modelHid + ", khung nhìn tờ kết cấu đóng băng " + fz0 + " → " + fz1
+ "; hoàn tác: về mặc định (Mô hình nửa tông) " + restStateKeep);
Ok(cls0 && colU,
"(2b) BOMONSUA cột Bộ môn: lớp 0 → Điện (ẩn ở Kiến trúc, hiện ở Điện) " + cls0
+ ", hoàn tác bỏ gán " + colU);
// nhận nhãn bộ môn của bản vẽ ngoài; sau khi trả kiểu hiển thị, vòng MAUKN
// lưu-áp lại về đúng bộ môn vừa đứng
var fnLabel = new[] {
DisciplineView.FromFileName("NHA A SON - DIEN"), DisciplineView.FromFileName("KC nha so 1 07.02"),
DisciplineView.FromFileName("NHA A SON - CTN"), DisciplineView.FromFileName("NHA A SON - HVAC"),
DisciplineView.FromFileName("HSKT"), DisciplineView.FromFileName("NhaPhoThuongMai_8x20m") };
var lyLabel = new[] {
DisciplineView.FromLayerName("E-Text", null), DisciplineView.FromLayerName("1-CAPLANH", "W"),
DisciplineView.FromLayerName("1- THOAT RUA", "W"), DisciplineView.FromLayerName("AC-Typical", null),
DisciplineView.FromLayerName("a-Tuong", "W"), DisciplineView.FromLayerName("THEP", "W"),
DisciplineView.FromLayerName("VH - THEP", "KC"), DisciplineView.FromLayerName("DT TIM TRỤC 131", "KT"),
DisciplineView.FromLayerName("dim", "D") };
// Results are joined with "|" and null becomes empty, so a name that gives null leaves an empty
// slot, as at the end of wantF.
const string wantF = "D|KC|W|H|KT|", wantL = "D|C|T|H|KT||KC|AN|";
string gotF = string.Join("|", fnLabel.Select(x => x ?? "")), gotL = string.Join("|", lyLabel.Select(x => x ?? ""));
Ok(gotF == wantF && gotL == wantL, "(4) nhận bộ môn bản vẽ ngoài — tên tệp " + gotF
+ " (cần " + wantF + "), tên lớp " + gotL + " (cần " + wantL + ")");
w.SetDiscipline(V("TRAN"));
// Saves style "MAU TRAN THU" with option L while at TRAN, then applies it with option A at
// discipline 0; it passes only if that brings the discipline back to TRAN.
w.Send("MAUKN"); w.Send("L"); w.Send("MAU TRAN THU"); await Task.Delay(100);
w.SetDiscipline(0);
w.Send("MAUKN"); w.Send("A"); w.Send("MAU TRAN THU"); await Task.Delay(100);
if (!w.Ctl.IsIdle) w.Ctl.Escape();
bool backToBm = w.Ed.Discipline == V("TRAN");
Ok(backToBm, "MAUKN lưu từ Mô hình đang ở Kiến trúc ▸ Trần → áp lại cho Mô hình: " + DisciplineView.Title(w.Ed.Discipline));
w.SetDiscipline(0);
if (w.Cur != null) w.CloseTab(w.Cur, false);
}
static async Task MemProbe(MainWindow w, string dir, string[] files, System.Text.StringBuilder log,
Action<bool, string> Ok) {
var proc = System.Diagnostics.Process.GetCurrentProcess();
// Logs sizes in MB (divided by 1048576), with the native estimate taken as working set minus GC
// committed bytes. On macOS it also runs two tools and saves their stdout and stderr to a file
// named by tag and tool; a failing tool is logged, not thrown.
Func<string, Task> snap = async tag => {
proc.Refresh();
var gi = GC.GetGCMemoryInfo();
string line = string.Format(CI, "{0}: working set {1} MB, heap .NET {2} MB, GC đã cấp {3} MB," +
" phân mảnh {4} MB, ứng dụng gốc ~{5} MB", tag, proc.WorkingSet64 / 1048576,
GC.GetTotalMemory(false) / 1048576, gi.TotalCommittedBytes / 1048576,
gi.FragmentedBytes / 1048576, (proc.WorkingSet64 - gi.TotalCommittedBytes) / 1048576);
log.AppendLine("  " + line);
if (!OperatingSystem.IsMacOS()) return;
foreach (var tool in new[] {
new[] { "/usr/bin/footprint", "-p " + Environment.ProcessId },
new[] { "/usr/bin/vmmap", "--summary " + Environment.ProcessId } }) {
try {
var psi = new System.Diagnostics.ProcessStartInfo(tool[0], tool[1]) {
RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
using var p = System.Diagnostics.Process.Start(psi)!;
// Both streams are read before waiting so a full pipe cannot stall the child; the wait of up to
// 120 s runs off the calling thread.
var o = p.StandardOutput.ReadToEndAsync();
var er = p.StandardError.ReadToEndAsync();
await Task.Run(() => p.WaitForExit(120000));
File.WriteAllText(Path.Combine(dir, "mem_" + tag + "_" + Path.GetFileName(tool[0]) + ".txt"),
o.Result + "\n--- stderr\n" + er.Result);
} catch (Exception ex) {
log.AppendLine("  (" + tool[0] + ": " + ex.Message + ")");
}
}
};
await snap("0_truoc");
foreach (var f in files) {
bool opened = await w.OpenPath(f, false);
await Settle(w, 120000);
Ok(opened, "mở " + Path.GetFileName(f));
await Task.Delay(3000); // ở Mô hình, chưa phóng tờ — mẫu "vừa mở cho người dùng thấy"
await snap("1_lucmo");
w.CloseTab(w.Cur!, false);
// Polls at most 200 × 50 ms = 10 s for Trims to become nonzero after the close.
for (int i = 0; i < 200 && w.Trims == 0; i++) await Task.Delay(50);
await Task.Delay(1000);
await snap("2_saudong");
// A second aggressive compacting pass after finalizers run also collects objects released by those
// finalizers.
GC.Collect(2, GCCollectionMode.Aggressive, blocking:true, compacting:true);
GC.WaitForPendingFinalizers();
GC.Collect(2, GCCollectionMode.Aggressive, blocking:true, compacting:true);
await Task.Delay(2000);
await snap("3_thudonthem");
}
}
}
