/*
 * Helpers behind the main window's AI tools and a few UI actions. They read and rewrite the shared
 * TorvoLia.PlanState used by the planning form, query and change the open drawing (layers,
 * selection, zoom, audit, snapshots), and keep the memory and macro lists. OpenJob loads a drawing
 * off the UI thread. AiBefore and AiAfter work as a pair: the tuple from AiBefore records entity
 * handles, history length, undo mark and message, and AiAfter diffs the current state against it.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
	// Column extent as "[x0,y0–x1,y1]".
	static string ColText(Func<double, string> fmt, TorvoLia.PgCol c) =>
		"[" + fmt(c.X0) + "," + fmt(c.Y0) + "–" + fmt(c.X1) + "," + fmt(c.Y1) + "]";

	/// <summary>
	/// Matches only buttons that are effectively visible and enabled and whose text contains rest,
	/// ignoring case; an empty rest matches any such button.
	/// </summary>
	static bool ButtonMatches(Button q, string rest) =>
		q.IsEffectivelyVisible && q.IsEffectivelyEnabled && StudioText(q).IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0;

	static bool NameIs(Control q, string name) => q.Name == name;

	static bool TextHas(string q, string val) => q.IndexOf(val, StringComparison.OrdinalIgnoreCase) >= 0;

	/// <summary>
	/// Raises the Click routed event on the button directly, so its Click handlers run without
	/// pointer input.
	/// </summary>
	static void ClickButton(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	// ─────────── lorlefen_mbtd ───────────
	string AiMbtdStatus()
	{
		// With no options loaded yet, this loads the saved state and regenerates, so the info
		// describes real plans.
		if (TorvoLia.PlanState.Opt == null)
		{
			TorvoLia.PlanState.Load();
			TorvoLia.PlanState.RegenerateNow();
		}
		return AiMbtdInfo();
	}

	// A size given in meters, read as millimeters; null when absent or not a number.
	static double? AiMm(JsonObject a, string k)
	{
		// Meters become millimeters, e.g. 12.5 → 12500; a non-numeric value makes GetValue throw,
		// which yields null.
		try { return a[k] == null ? (double?)null : a[k].GetValue<double>() * 1000.0; }
		catch { return null; }
	}

	string AiMbtdSet(JsonObject a)
	{
		if (TorvoLia.PlanState.Opt == null) TorvoLia.PlanState.Load();
		// Works on a clone so the live options stay untouched until the assignment below; falls
		// back to Typical(3, true) when loading left nothing.
		var o = (TorvoLia.PlanState.Opt ?? TorvoLia.PgOpt.Typical(3, true)).Clone();
		var spec = Str(a, "opt");
		// The opt spec is applied first, so the separate keys below override it.
		if (!string.IsNullOrWhiteSpace(spec)) o = TorvoLia.PgOpt.Parse(spec, o);
		double? w = AiMm(a, "w"), d = AiMm(a, "d"), front = AiMm(a, "front"), rear = AiMm(a, "rear");
		// Width and depth round to the nearest 10 mm: 5.237 m → 5237 → 523.7 → 524 → 5240. Front
		// and rear are not rounded.
		if (w.HasValue) o.W = Math.Round(w.Value / 10.0) * 10.0;
		if (d.HasValue) o.D = Math.Round(d.Value / 10.0) * 10.0;
		if (front.HasValue) o.Front = front.Value;
		if (rear.HasValue) o.Rear = rear.Value;
		if (a["villa"] != null) o.House = B(a, "villa", false) ? 1 : 0;
		int floors = 0;
		try { floors = a["floors"]?.GetValue<int>() ?? 0; } catch { }
		bool hasTum = a["tum"] != null;
		// Levels are rebuilt only when floors or tum is given. Without floors, the count of
		// non-Tum levels is kept. The count is clamped to 1..8 (floors 12 → 8), and the rebuild
		// uses the already-updated W, D, Front and Rear.
		if (floors > 0 || hasTum)
		{
			int n = floors > 0 ? floors : o.Levels.Count(l => !l.Tum);
			bool tum = hasTum ? B(a, "tum", true) : o.Levels.Any(l => l.Tum);
			o.Levels = TorvoLia.PgOpt.TypicalFor(Math.Max(1, Math.Min(8, n)), tum, o.W, o.D, o.Front, o.Rear, o.To).Levels;
		}
		if (a["lift"] != null) o.Lift = B(a, "lift", false);
		if (a["levels"] is JsonArray levels)
			foreach (var node in levels)
			{
				var r = node?.ToString() ?? "";
				int eq = r.IndexOf('=');
				// Entries like "L3=…" replace level 3, 1-based. eq >= 2 requires at least one
				// digit ("L3=x" gives "3"), and the list is padded with empty levels when too
				// short. Other entries are skipped.
				if (eq >= 2 && r[0] == 'L' && int.TryParse(r.Substring(1, eq - 1), out var t) && t >= 1)
				{
					while (o.Levels.Count < t) o.Levels.Add(new TorvoLia.PgLevel());
					o.Levels[t - 1] = TorvoLia.PgLevel.Parse(r.Substring(eq + 1));
				}
			}
		// Order: install the options, leave editing, reset to the first plan, regenerate, save,
		// bump OptGen, then notify listeners.
		TorvoLia.PlanState.Opt = o;
		TorvoLia.PlanState.Editing = false;
		TorvoLia.PlanState.Index = 0;
		TorvoLia.PlanState.RegenerateNow();
		TorvoLia.PlanState.Save();
		TorvoLia.PlanState.OptGen++;
		TorvoLia.PlanState.Fire();
		return AiMbtdInfo();
	}

	int AiEscape()
	{
		Ctl.Escape();
		return 0;
	}

	int AiMbtdClearLot()
	{
		TorvoLia.PlanState.HasLot = false;
		TorvoLia.PlanState.LotPoly = null;
		// Posted to the UI thread, so MBTDVE is sent after this call returns.
		Dispatcher.UIThread.Post(() => Send("MBTDVE"));
		return 0;
	}

	/// <summary>
	/// Returns the control character U+0001 as an idle marker, distinct from any prompt text.
	/// </summary>
	string AiPromptOrIdle() => Ctl.IsIdle ? "\u0001" : PromptText();

	string AiPromptIfBusy() => Ctl.IsIdle ? "" : PromptText();

	static string AiMbtdPick(int i, string act, string file)
	{
		// Error replies start with '!'.
		if (TorvoLia.PlanState.Plans.Count == 0) return "!Chưa có phương án — lorlefen_mbtd action=set trước.";
		// A negative i keeps the current plan and only describes or previews it; i is 0-based and
		// the reported number is Index + 1.
		if (i >= 0)
		{
			if (i >= TorvoLia.PlanState.Plans.Count) return "!Chỉ có " + TorvoLia.PlanState.Plans.Count.ToString() + " phương án.";
			TorvoLia.PlanState.Editing = false;
			TorvoLia.PlanState.Index = i;
			TorvoLia.PlanState.Fire();
		}
		// The preview writes a 1400×700 PNG before the text is returned.
		if (act == "preview") MbtdPreview.SavePng(file, 1400, 700, true);
		return AiPlanText(TorvoLia.PlanState.Current, TorvoLia.PlanState.Index + 1);
	}

	// ─────────── opening a drawing off the UI thread ───────────
	sealed class OpenJob
	{
		/// <summary>
		/// FilePath, Name, Aspect and Watch are set before Run; the fields from Doc onward are
		/// filled by Run.
		/// </summary>
		public string FilePath;
		public string Name;
		public double Aspect;
		public Stopwatch Watch;
		public CadDocument Doc;
		public double ReadMs;
		public double[] SavedWindow;
		public CadScene Cad;
		public CadScene.Pending Pending;
		public double FromMs;
		/// <summary>
		/// Holds the exception message when Run fails; outputs set before the failure keep their
		/// values.
		/// </summary>
		public string Error;

		public void Run()
		{
			try
			{
				Doc = DalmerixCad.Open(FilePath);
				ReadMs = Watch.Elapsed.TotalMilliseconds;
				XrefCache.SetHost(Doc, FilePath);
				SavedWindow = OpenView.Saved(Doc);
				var doc = Doc;
				// Precompute runs alongside the scene build, each step guarded so its failure
				// cannot fail the open; pre.Wait below makes Run end only after both finish.
				var pre = Task.Run(() =>
				{
					try { HatchFollow.Precompute(doc); } catch { }
					try { DisciplineView.Precompute(doc); } catch { }
				});
				// A view window saved in the drawing builds the scene for that window at the given
				// aspect and may leave Pending work; otherwise the whole drawing is built.
				Cad = SavedWindow != null
					? CadScene.FromWindow(Doc, Name, OpenView.ForView(SavedWindow, Aspect, 0.05), out Pending)
					: CadScene.From(Doc, Name);
				FromMs = Watch.Elapsed.TotalMilliseconds;
				// The spatial index (only under 400000 items) and extents are prepared here only
				// when nothing is pending; an extents failure is ignored.
				if (Pending == null)
				{
					if (Cad.Scene.Items.Count < 400000) SceneIndex.Of(Cad.Scene);
					try { Cad.Scene.VisibleExtents(out _, out _, out _, out _); } catch { }
				}
				pre.Wait();
			}
			catch (Exception ex)
			{
				Error = ex.Message;
			}
		}
	}

	void CmdButtonClick(string k)
	{
		// The prompt and the typed key are echoed into history before the submit, then focus
		// returns to the command box.
		AddHistory(Echo(Ctl.Prompt) + k);
		RunCmd(() => Ctl.Submit(k));
		CmdBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
	}

	// ─────────── drawing queries for the AI ───────────
	string AiLayers()
	{
		// Counts entities per layer name, with a null layer counted under "0"; layers without
		// entities report 0.
		var counts = Ed.Doc.Entities.GroupBy(e => e.Layer != null ? e.Layer.Name : "0").ToDictionary(g => g.Key, g => g.Count());
		var layers = new JsonArray();
		foreach (Layer f in Ed.Doc.Layers)
			layers.Add(new JsonObject
			{
				["name"] = f.Name,
				["on"] = f.IsOn,
				["frozen"] = f.Flags.HasFlag(LayerFlags.Frozen),
				["locked"] = f.Flags.HasFlag(LayerFlags.Locked),
				["color"] = (int)f.Color.Index,
				["count"] = counts.TryGetValue(f.Name, out var h) ? h : 0
			});
		return new JsonObject { ["current"] = Ed.Doc.Header.CurrentLayerName, ["layers"] = layers }.ToJsonString(AiJsonOpt);
	}

	string AiSelect(JsonObject a)
	{
		if (B(a, "clear", false))
		{
			Ctl.ClearSelection();
			return "Đã bỏ chọn.";
		}
		var picked = new List<Entity>();
		if (a["handles"] is JsonArray handles)
		{
			// Handles are hex strings; one that fails to parse becomes 0.
			var want = new HashSet<ulong>(handles.Select(h => ulong.TryParse(h?.ToString(), NumberStyles.HexNumber, AiCI, out var v) ? v : 0UL));
			picked.AddRange(AiSpace().Where(e => want.Contains(e.Handle)));
		}
		var win = Win(a, "window");
		if (win != null)
			foreach (var e in AiSpace())
			{
				var box = AiBox(e);
				// A window picks only entities whose box lies fully inside it; entities without a
				// box are skipped. Handle and window picks combine, and Distinct drops duplicates.
				if (box != null && box[0] >= win[0] && box[1] >= win[1] && box[2] <= win[2] && box[3] <= win[3]) picked.Add(e);
			}
		// The selection is replaced, not extended.
		Ctl.ClearSelection();
		foreach (var e in picked.Distinct()) Ed.Selection.Add(e);
		View.InvalidateScene();
		return "Đã chọn " + Ed.Selection.Count.ToString() + " đối tượng.";
	}

	string AiZoom(JsonObject a)
	{
		var win = Win(a, "window");
		if (win != null)
		{
			View.View.Fit(win[0], win[1], win[2], win[3]);
			View.InvalidateScene();
			return "Đã phóng tới vùng.";
		}
		View.ZoomExtents();
		return "Đã phóng toàn bộ.";
	}

	string AiAudit()
	{
		var items = DrawCheck.Run(Ed);
		ChatAuditCard();
		return (items.Count == 0 ? "Không thấy lỗi." : DrawCheck.Text(items))
			+ "\n(Khung chat đã hiện thẻ danh sách lỗi bấm được — nhóm \"Đối tượng thừa\" có nút Sửa.)";
	}

	// No window: the view on screen; ext: the whole drawing.
	string AiSnapshot(double[] win, bool ext, int w, string file)
	{
		var scene = Ed.Cs.Scene;
		var xf = View.View;
		var c = win;
		// World corners of the screen view: screen y grows downward, so the bottom row Wy(H) gives
		// the low y.
		if (c == null && !ext) c = new double[] { xf.Wx(0), xf.Wy(xf.H), xf.Wx(xf.W), xf.Wy(0) };
		if (c == null)
			c = scene.VisibleExtents(out var x0, out var y0, out var x1, out var y1) ? new double[] { x0, y0, x1, y1 } : new double[] { 0, 0, 1000, 1000 };
		// The 1e-6 floor avoids division by zero for a flat window.
		double dx = Math.Max(1e-6, c[2] - c[0]);
		double dy = Math.Max(1e-6, c[3] - c[1]);
		// Height follows the window's aspect, clamped to 200..2000: w 1000 on a 4000×1000 window
		// gives 250; on a 10000×100 window it gives 10, raised to 200.
		int h = (int)Math.Max(200.0, Math.Min(2000.0, w * dy / dx));
		SceneRenderer.SavePngWorld(scene, file, w, h, c[0], c[1], c[2], c[3]);
		return "Vùng " + Fmt(c[0]) + "," + Fmt(c[1]) + " – " + Fmt(c[2]) + "," + Fmt(c[3]) + " (" + w.ToString() + "×" + h.ToString() + " px)";
	}

	// ─────────── memory and macros ───────────
	int AiMemAdd(string scope, string text)
	{
		var list = AiMem();
		// Only the "du_an" scope stores the current drawing path.
		list.Add(new JsonObject { ["scope"] = scope, ["path"] = scope == "du_an" ? DocPath ?? "" : "", ["text"] = text });
		AiMemSave(list);
		return 0;
	}

	static string AiMemRemove(int i)
	{
		var list = AiMem();
		// The index is 1-based; out of range returns null and leaves the list unchanged.
		if (i < 1 || i > list.Count) return null;
		var text = (string)list[i - 1]["text"];
		list.RemoveAt(i - 1);
		AiMemSave(list);
		return text;
	}

	int AiMacroSave(string name, JsonObject macro)
	{
		var list = AiMacros();
		// Saving under an existing name replaces that macro.
		list.RemoveAll(x => (string)x["name"] == name);
		list.Add(macro);
		AiMacrosSave(list);
		ChatQuickRender();
		return 0;
	}

	int AiMacroDelete(string name)
	{
		var list = AiMacros();
		int removed = list.RemoveAll(x => (string)x["name"] == name);
		AiMacrosSave(list);
		ChatQuickRender();
		return removed;
	}

	// ─────────── running a command and seeing what it did ───────────
	string AiNewWindowUi(HashSet<Window> before)
	{
		// Returns the UI of the last window not present before, or null.
		var w = AiWindows().LastOrDefault(x => !before.Contains(x));
		return w == null ? null : AiUiList(w);
	}

	(HashSet<ulong> H, int Hist, object Mark, string Msg) AiBefore() =>
		(new HashSet<ulong>(AiSpace().Select(e => e.Handle)), history.Count, Ed.UndoMark(), Ctl.Message);

	(int Added, int Removed, int Steps, List<string> Lines, string Msg) AiAfter((HashSet<ulong> H, int Hist, object Mark, string Msg) before)
	{
		var now = new HashSet<ulong>(AiSpace().Select(e => e.Handle));
		var lines = history.Skip(before.Hist).ToList();
		// Added are handles now but not before, removed the reverse; lines are the history entries
		// appended since AiBefore.
		return (now.Count(x => !before.H.Contains(x)), before.H.Count(x => !now.Contains(x)), Ed.StepsSince(before.Mark), lines, Ctl.Message);
	}

	int AiUndo(int n)
	{
		int done = 0;
		for (; done < n; done++)
			if (!Ed.Undo()) break;
		View.InvalidateScene();
		return done;
	}

	int AiLisp(string code)
	{
		// Wraps the expression as a one-off script command so it runs through the normal command
		// path.
		RunCmd(() => Ctl.RunScript(new ScriptCmds.Def
		{
			Id = "LISPEXPR",
			Label = "LISP (Trợ lý AI)",
			Run = ctx => Dalmerix.Studio.Lisp.LispRun.RunExpr(ctx, code)
		}));
		return 0;
	}

	// ─────────── MBTD form ───────────
	static TextBlock MbtdSection(Panel form, string t)
	{
		var head = new TextBlock { Text = Lang.T(t), Foreground = Accent, FontSize = 14, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 14, 0, 4) };
		form.Children.Add(head);
		return head;
	}

	void MbtdField(Panel parent, CultureInfo ci, string key, string label, Func<double> get, Action<double> set, bool meters, bool zero = false)
	{
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,100"), Margin = new Thickness(0, 2, 0, 2) };
		// Stored millimeters show as meters with up to three decimals, e.g. 5240 → "5.24".
		double value = meters ? get() / 1000.0 : get();
		var ed = DlgUi.Box(value.ToString(meters ? "0.###" : "0.##", ci), double.NaN);
		ed.Name = key;
		Grid.SetColumn(ed, 1);
		row.Children.Add(FieldLabel(label));
		row.Children.Add(ed);
		parent.Children.Add(row);
		// The box is registered by key, and every edit goes to MbtdFieldEdited with the same
		// getter, setter and unit flags.
		mbtdCtl[key] = ed;
		ed.TextChanged += (_, _) => MbtdFieldEdited(ed, get, set, meters, zero);
	}
}
