/*
 * Runs script commands as coroutines. Each Ask the step enumerator yields is a question the
 * controller waits on. RunScript ends any active command, and StartScript opens an editor group
 * (Ed.Begin) and takes the enumerator. Answers come through ScriptReply from typed input
 * (ScriptSubmit, ScriptEnter), clicks (ScriptAccept, ScriptPick) or the existing selection. Each
 * answer is stored in scCtx.R before the enumerator is advanced again. ScriptRun advances inside a
 * progress scope and turns completion, errors and cancellation into Finish. ScriptCleanup releases
 * the enumerator and moves a consumed selection into prevSel.
 */
using System;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public sealed partial class EditController
{
	/// <summary>Lệnh cuộn có đang chờ BẤM điểm?</summary>
	private bool ScriptPointMode => Asking is Ask a
		&& (a.Kind == AskKind.Point || a.Kind == AskKind.Number && (a.Dist || a.Angle || a.Measure && !a.Int));

	/// <summary>Lệnh cuộn đang chờ BẤM một đối tượng.</summary>
	private bool ScriptPickMode => Asking is Ask { Kind: AskKind.Pick };

	private bool ScriptSelectMode => Asking is Ask { Kind: AskKind.Select };

	/// <summary>
	/// Actions are combined into one multicast delegate, so repeated calls queue every action.
	/// </summary>
	internal void ScriptLater(Action a) => scLater += a;

	/// <summary>Chạy một lệnh cuộn; lệnh đang dở bị hủy trước.</summary>
	public void RunScript(ScriptCmds.Def d)
	{
		if (Ed == null) return;
		// Escape ends the current command first, so StartScript always begins from a settled
		// state.
		if (mode != Mode.Idle) Escape();
		StartScript(d);
	}

	private void StartScript(ScriptCmds.Def d)
	{
		cmd = d.Id; lastCmd = d.Id;
		scDef = d; mode = Mode.Script; scUsedSel = false;
		scCtx = new ScriptCtx(this, d.Id, d.Label);
		Ed.Begin(d.Label);
		// groupOpen records that Ed.Begin opened a group; ScriptCancelled clears it after aborting
		// that group.
		groupOpen = true;
		var steps = d.Run(scCtx);
		// startDash wraps the steps with ScriptCmds.Cli and is reset, so it affects only this
		// start.
		if (startDash) { steps = ScriptCmds.Cli(steps); startDash = false; }
		scIt = steps.GetEnumerator();
		// scFirst marks that no Select or Pick question has been waited on yet, which enables the
		// preselection shortcuts in ScriptRun.
		scFirst = true;
		ScriptNext();
	}

	/// <summary>Trả lời yêu cầu đang treo (null = trả lời rỗng).</summary>
	private void ScriptReply(Reply r)
	{
		// Replies are ignored when no script is running or its enumerator was released; a null
		// reply becomes a None reply, so the script never reads a null answer.
		if (mode != Mode.Script || scIt == null) return;
		scCtx.R = r ?? new Reply { None = true };
		ScriptNext();
	}

	private void ScriptNext()
	{
		// When ScriptRun returns false the command has finished or stopped, and the prompt and
		// overlay refresh below is skipped.
		using (var ps = Progress.Begin(scDef?.Label ?? "Lệnh", true))
			if (!ScriptRun(ps)) return;
		// A question with a base point makes that point the rubber-band reference rbX/rbY.
		if (ask.HasBase) { rbX = ask.Bx; rbY = ask.By; }
		hover = null;
		liveText = "";
		UpdatePrompt();
		// Inside the view, OnMove at the last screen position re-evaluates hover and snaps for the
		// new question; otherwise only the overlay is redrawn.
		if (cursorIn) OnMove(sx, sy); else OverlayChanged?.Invoke();
	}

	/// <summary>Chạy coroutine tới lần chờ kế hoặc khi xong; false = lệnh đã dừng.</summary>
	private bool ScriptRun(Progress.Scope ps)
	{
		while (true)
		{
			bool more;
			// MoveNext runs the script body up to its next yield, so every exception from script
			// code surfaces here.
			try { more = scIt.MoveNext(); }
			catch (ViewOnlyException vx) { ps.CanCancel = false; Finish(); Note(vx.Message); return false; }
			catch (OperationCanceledException) when (ps.Cancelled) { ScriptCancelled(ps); return false; }
			catch (Exception ex)
			{
				// This branch also catches an OperationCanceledException raised while the scope
				// was not cancelled. The error goes to ErrorHook with the command id, the command
				// is finished and the message is shown; nothing is rethrown.
				ps.CanCancel = false;
				string l = scDef?.Label ?? "Lệnh";
				ErrorHook?.Invoke("lệnh " + (scDef?.Id ?? "?"), ex);
				Finish(); Note(l + ": lỗi — " + ex.Message); return false;
			}
			// A cancel request that raised no exception is also caught here, after each step.
			if (ps.Cancelled) { ScriptCancelled(ps); return false; }
			if (!more) { ps.CanCancel = false; ps.Text = null; Finish(); return false; }
			// A null yield becomes a Key question with prompt "?", so the code below never sees a
			// null ask.
			ask = scIt.Current ?? new Ask { Kind = AskKind.Key, Prompt = "?" };
			// With PickFirst off, an existing selection is dropped at the first Select or Pick, so
			// the script cannot use it.
			if ((ask.Kind == AskKind.Select || ask.Kind == AskKind.Pick) && scFirst && !PickFirst && Ed.Selection.Count > 0)
			{
				Ed.Selection.Clear(); SelChanged();
			}
			// The first Select question with a non-empty selection is answered at once with a copy
			// of that selection, and the loop advances without waiting. scUsedSel makes
			// ScriptCleanup clear the selection later.
			if (ask.Kind == AskKind.Select && scFirst && Ed.Selection.Count > 0)
			{
				scFirst = false; scUsedSel = true;
				scCtx.R = new Reply { Sel = Ed.Selection.ToList() };   // chọn có sẵn trả lời ngay
				continue;
			}
			// A first Pick is answered from the selection only for commands listed in
			// PickFirstCmds, with exactly one entity selected that passes the filter.
			if (ask.Kind == AskKind.Pick && scFirst
				&& PickFirstCmds.Contains(scDef.Id) && Ed.Selection.Count == 1
				&& (ask.Filter == null || ask.Filter(Ed.Selection.First()) == null))
			{
				var pre = Ed.Selection.First();
				scFirst = false; scUsedSel = true;
				scCtx.R = new Reply { Ent = pre };
				continue;
			}
			break;
		}
		// Once a Select or Pick question really waits, the preselection shortcuts stay off for the
		// rest of the run.
		if (ask.Kind == AskKind.Select || ask.Kind == AskKind.Pick) scFirst = false;
		if (ask.Kind == AskKind.Select)
		{
			// Window or fence points, remove mode and selection undo are reset, so each Select
			// question starts fresh.
			selOp = SelOp.None; selPts.Clear(); selRemove = false; selUndo.Clear();
		}
		return true;
	}

	/// <summary>Hủy giữa chừng: trả bản vẽ về như trước lệnh.</summary>
	private void ScriptCancelled(Progress.Scope ps)
	{
		ps.CanCancel = false; ps.Text = "Đang trả lại bản vẽ như trước lệnh…";
		string l = scDef?.Label ?? "Lệnh";
		// The count returned by AbortOpen decides whether the note says the drawing was restored.
		int n = Ed.AbortOpen(); groupOpen = false;
		Finish();
		Note(l + ": đã hủy" + (n > 0 ? " — bản vẽ trả lại như trước lệnh" : ""));
	}

	private void ScriptCleanup()
	{
		// The fields are cleared before Dispose, whose exceptions are swallowed, so no stale
		// enumerator or question survives a failing Dispose.
		var it = scIt; scIt = null; ask = null; scDef = null;
		if (it != null) { try { it.Dispose(); } catch { } }
		if (scUsedSel && Ed != null && Ed.Selection.Count > 0) { prevSel = Ed.Selection.ToList(); Ed.Selection.Clear(); gripsDirty = true; SelectionChanged?.Invoke(); }
		scUsedSel = false;
	}

	/// <summary>Dòng nhắc của lệnh đang chạy: giữ nguyên prompt kiểu AutoCAD,
	/// ngược lại thêm tên lệnh phía trước; mặc định hiện trong "&lt;...&gt;".</summary>
	private string ScriptPromptText()
	{
		var a = ask;
		if (a == null) return "";
		bool acad = AcadPrompt(a.Prompt);
		// An AutoCAD-style prompt is shown without its trailing colon and spaces; other prompts
		// get the command label in front. For example, label "Move" and prompt "Base point" end as
		// "Move: Base point:".
		string head = acad ? a.Prompt.TrimEnd(':', ' ') : scDef.Label + ": " + a.Prompt;
		if (a.Kind == AskKind.Select)
		{
			string op = SelOpPrompt();
			if (op != null) return acad ? op : scDef.Label + ": " + op;
			// In English with AcadPgp on, Select prompts use fixed AutoCAD wording; a custom
			// AutoCAD prompt such as "Select objects to move:" keeps its own text.
			if (Lang.En && AcadPgp.On)
				return selRemove ? "Remove objects:" : (acad && a.Prompt != "Select objects:") ? head + ":" : "Select objects:";
			if (selRemove) head = scDef.Label + ": bớt đối tượng";
			head += $" [W / C / F / WP / CP / ALL / L / P / R / A / U] (đã chọn {Ed.Selection.Count})";
		}
		// A default is added only if the head has no "<" yet. For AutoCAD prompts, a numeric
		// default that is neither an angle nor an integer uses drawing precision, so 2.5 at
		// precision 4 shows "<2.5000>".
		if (!string.IsNullOrEmpty(a.Default) && !head.Contains("<"))
			head += " <" + (acad && a.DefNum is double dv && !a.Angle && !a.Int
				? dv.ToString("F" + Luprec(), System.Globalization.CultureInfo.InvariantCulture) : a.Default) + ">";
		return head + ":";
	}

	/// <summary>Prompt viết theo kiểu AutoCAD.</summary>
	internal static bool AcadPrompt(string p)
		=> !string.IsNullOrEmpty(p) && (p.EndsWith(":") || p.StartsWith("Specify ") || p.StartsWith("Select ")
			|| p.StartsWith("Enter ") || p.StartsWith("Pick "));

	private int Luprec()
	{
		// A precision outside 0..8, or any failure reading the header, falls back to 4.
		try { int p = Ed.Doc.Header.LinearUnitPrecision; return p is >= 0 and <= 8 ? p : 4; }
		catch { return 4; }
	}

	private void ScriptSubmit(string raw)
	{
		var a = ask;
		if (a == null) return;
		if (a.Kind == AskKind.Text)
		{
			// Text questions skip keyword matching entirely; Raw keeps whitespace, and empty input
			// answers with the Default or None.
			string t = a.Raw ? raw ?? "" : (raw ?? "").Trim();
			string s = t;
			if (s.Length == 0) {
				if (a.Default != null) ScriptReply(new Reply { Text = a.Default });
				else ScriptReply(new Reply { None = true });
				return;
			}
			ScriptReply(new Reply { Text = s });
			return;
		}
		string input = (raw ?? "").Trim();
		// Empty input is handled exactly like pressing Enter.
		if (input.Length == 0) { ScriptEnter(); return; }
		string up = input.ToUpperInvariant();
		// The order of matching is: exact key, bracket option, unique key prefix, Custom parser,
		// then parsing by question kind.
		foreach (var k in a.Keys)
			if (k == up) { ScriptReply(new Reply { Key = k }); return; }
		if (AcadOption(a, input) is string ao) { ScriptReply(new Reply { Key = ao }); return; }
		var hits = a.Keys.Where(k => k.Length > up.Length && k.StartsWith(up, StringComparison.Ordinal)).ToList();
		// With keys LENGTH and LIST, input "LE" picks LENGTH while "L" matches both and falls
		// through. A unique prefix is not taken on a Number question when the input also parses as
		// a number.
		if (hits.Count == 1 && !(a.Kind == AskKind.Number && Num(input, out _))) { ScriptReply(new Reply { Key = hits[0] }); return; }
		if (a.Custom != null)
		{
			var cr = a.Custom(input);
			if (cr != null) { ScriptReply(cr); return; }
		}
		switch (a.Kind)
		{
			case AskKind.Number:
				if (Num(input, out double num)) { ScriptReply(new Reply { Num = num }); return; }
				// On distance, angle or measure questions that have a base point, a typed point is
				// converted like a click.
				if ((a.Dist || a.Angle || a.Measure) && a.HasBase && ParsePoint(input, out var ex, out var ey, out var eh))
				{
					ScriptReply(PointAsNumber(a, ex, ey));
					return;
				}
				Note("Gõ một số" + KeysHint(a)); return;
			case AskKind.Point:
				// Osnap and angle overrides change the input state without answering the question.
				if (OsnapOverride(input) || AngleOverride(input)) return;
				if (ParsePoint(input, out var x, out var y, out var hgt)) { ScriptReply(new Reply { X = x, Y = y }); return; }
				// The third output of ParsePoint is shown as the note when parsing fails.
				Note(hgt + KeysHint(a)); return;
			case AskKind.Select:
				if (SelectKeyword(input)) return;
				Note("Bấm / kéo khung chọn đối tượng, ALL = tất cả, Enter = xong"); return;
			case AskKind.Pick:
				if (ParsePoint(input, out double qx, out double qy, out _))
				{
					var pe = ScriptEntityAt(qx, qy);
					if (pe == null) { Note("Không có đối tượng tại điểm đó"); return; }
					if (a.Filter != null)
					{
						string why = a.Filter(pe);
						if (why != null) { Note(why); return; }
					}
					ScriptReply(new Reply { Ent = pe, X = qx, Y = qy });
					return;
				}
				Note("Bấm chọn đối tượng" + KeysHint(a)); return;
			default:
				Note("Gõ một trong: " + string.Join(" / ", a.Keys)); return;
		}
	}

	/// <summary>Từ khóa trong dấu [ ] của prompt kiểu AutoCAD: gõ phím tắt hoặc nhãn.</summary>
	private static string AcadOption(Ask a, string t)
	{
		// The option list is the text between the first "[" and the next "]", as in "Specify base
		// point or [Displacement]:".
		string p = a.Prompt ?? ""; int o = p.IndexOf('['), e = o < 0 ? -1 : p.IndexOf(']', o + 1);
		if (e < 0 || a.Keys.Length == 0 || !AcadPrompt(p)) return null;
		foreach (var part in p.Substring(o + 1, e - o - 1).Split('/'))
		{
			// Each label is the part's leading letters and digits. Input matches a label if it
			// equals that label or its AcadKey alias, ignoring case.
			string lab = new(part.Trim().TakeWhile(char.IsLetterOrDigit).ToArray());
			string kk = AcadKey(lab);
			if (lab.Length == 0 || !(kk != null && string.Equals(t, kk, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(t, lab, StringComparison.OrdinalIgnoreCase))) continue;
			string up = lab.ToUpperInvariant();
			foreach (var k in a.Keys) if (k == up) return k;
			// Prefixes match in either direction, so the label "Displacement" maps to a key "D".
			foreach (var k in a.Keys) if (k.StartsWith(up, StringComparison.Ordinal) || up.StartsWith(k, StringComparison.Ordinal)) return k;
		}
		return null;
	}

	private static string KeysHint(Ask a) => a.Keys.Length == 0 ? "" : " — hoặc " + string.Join(" / ", a.Keys);

	private void ScriptEnter()
	{
		var a = ask;
		if (a == null) return;
		// SelOpEnter handles Enter first; when it returns true the Select question stays open.
		if (a.Kind == AskKind.Select && SelOpEnter()) return;
		if (a.Kind == AskKind.Select)
		{
			if (Ed.Selection.Count == 0) { ScriptReply(new Reply { None = true }); return; }
			scUsedSel = true;
			ScriptReply(new Reply { Sel = Ed.Selection.ToList() });
			return;
		}
		// On other questions, Enter submits the default as if typed, so it is parsed by the same
		// rules.
		if (a.Default is { Length: > 0 }) { ScriptSubmit(a.Default); return; }
		ScriptReply(new Reply { None = true });
	}

	/// <summary>Đổi điểm bấm thành góc hoặc khoảng cách tính từ điểm gốc của câu hỏi.</summary>
	private Reply PointAsNumber(Ask a, double x, double y)
	{
		// The angle is in degrees, measured from the base relative to Ucs.Ang. Base (0,0), point
		// (0,10) and Ucs.Ang 0 give Atan2(10,0) = π/2, so 90. Distances are scaled by MeasureK
		// only on measure questions.
		if (a.Angle)
			return new Reply { Num = (Math.Atan2(y - a.By, x - a.Bx) - Ucs.Ang) * 180 / Math.PI, X = x, Y = y, Picked = true };
		return new Reply { Num = Math.Sqrt((x - a.Bx) * (x - a.Bx) + (y - a.By) * (y - a.By)) * (a.Measure ? a.MeasureK : 1), X = x, Y = y, Picked = true };
	}

	private void ScriptAccept(double x, double y)
	{
		RecordPoint(x, y);
		osOverride = null; angleLock = null; trackPts.Clear();
		var a = ask;
		if (a == null) return;
		if (a.Kind == AskKind.Number)
		{
			// On a measure question without a base, the first click becomes the base and extends
			// the prompt; the second click gives the answer.
			if (a.Measure && !a.HasBase)
			{
				a.HasBase = true; a.Bx = x; a.By = y;
				rbX = x; rbY = y;
				a.Prompt += " — bấm điểm thứ hai để đo";
				UpdatePrompt(); OverlayChanged?.Invoke();
				return;
			}
			ScriptReply(PointAsNumber(a, x, y));
			return;
		}
		// The 3D height is used once and reset to NaN, so later plan clicks carry no stale Z.
		double zRel = click3DZ;
		click3DZ = double.NaN;
		// The snap is attached only when the accepted point equals the snap point within 1e-9, so
		// a point moved after snapping does not carry it.
		ScriptReply(new Reply { X = x, Y = y, Z = zRel, Snap = snapped && Math.Abs(x - snap.X) <= 1e-9 && Math.Abs(y - snap.Y) <= 1e-9 ? snap : null });
	}

	private void ScriptPick(Entity e, double wx, double wy)
	{
		var a = ask;
		if (a == null) return;
		if (e == null) { Note("Không có đối tượng tại điểm bấm"); return; }
		// AllowLocked skips the locked-layer, crop and underlay checks, but the question's Filter
		// still applies afterwards.
		if (!a.AllowLocked && LayerTools.IsLocked(e))
		{
			Note("Đối tượng trên lớp khóa (" + e.Layer.Name + ") — mở khóa lớp để sửa");
			return;
		}
		if (!a.AllowLocked && OutsideCrop(e))
		{
			Note("Đối tượng thuộc tầng khác (ngoài mặt bằng đang mở) — mở mặt bằng tầng đó hoặc Toàn bộ mô hình");
			return;
		}
		if (!a.AllowLocked && UnderlayLock && IsUnderlay(e, true))
		{
			Note("Đối tượng của PHẦN NỀN (" + (e.Layer != null ? e.Layer.Name : "") +
				" — bộ môn khác, hiện mờ) — không sửa được ở khung này; mở khóa: Bộ môn ▸ Khóa phần nền");
			return;
		}
		if (a.Filter != null)
		{
			string why = a.Filter(e);
			if (why != null) { Note(why); return; }
		}
		ScriptReply(new Reply { Ent = e, X = wx, Y = wy });
	}

	internal void ScriptNote(string m) => Note(m);

	internal void ScriptReport(string title, string text)
	{
		// LastReport keeps the title and text joined by a newline even when no handler is attached
		// to ReportRequested.
		LastReport = title + "\n" + text;
		ReportRequested?.Invoke(title, text);
	}
}
