/*
 * Connects script commands and tests to the controller and its host. Events hand reports, view
 * changes, UI commands and PDF pages out to the host. The helpers keep a numeric memory per
 * controller, query the spatial index for entities by point or box, move or erase entities,
 * replace the selection, and zoom with a saved view that ScriptZoomPrev can restore. ScriptXform,
 * ScriptErase and ScriptSetSelection all set gripsDirty after their change. TestPick feeds a pick
 * straight into the pending script question through ScriptReply, the same path a click takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public sealed partial class EditController
{
	public event Action<string,string> ReportRequested;

	public event Action ViewChanged;

	public event Action<string> UiCommandRequested;

	public event Action<List<PlotPage>, string> PdfPagesRequested;

	/// <summary>Chuyển các trang PDF cho host; false = host không nhận.</summary>
	internal bool ScriptPdf(List<PlotPage> pages, string name)
	{
		// Copying the handler to a local keeps a subscriber that is removed after the null check
		// from causing a null call; false tells the caller nobody is listening.
		var handler = PdfPagesRequested;
		if (handler == null) return false;
		handler(pages, name);
		return true;
	}

	/// <summary>Câu hỏi đang hỏi lúc này của lệnh cuộn.</summary>
	private Ask Asking => mode == Mode.Script ? ask : null;

	public Ask TestAsk => Asking;
	public string TestMode => mode.ToString();

	public bool TestPick(Entity e, double x, double y)
	{
		var a = Asking;
		if (a == null || a.Kind != AskKind.Pick || e == null) return false;
		if (a.Filter != null)
		{
			string why;
			// A filter that throws is treated like one that returns a reason, so the pick is
			// refused instead of the exception escaping.
			try { why = a.Filter(e); }
			catch { why = "lỗi lọc"; }
			if (why != null) return false;
		}
		ScriptReply(new Reply { Ent = e, X = x, Y = y });
		return true;
	}

	/// <summary>
	/// A missing key returns def without storing it; ScriptSetMem adds or overwrites.
	/// </summary>
	internal double ScriptMem(string k, double def) => scMem.TryGetValue(k, out var v) ? v : def;
	internal void ScriptSetMem(string k, double v) => scMem[k] = v;

	internal List<Entity> ScriptGroup(IEnumerable<Entity> sel) => KtModel.ExpandIfKt(Ed.Doc, sel, false);

	internal List<Prim> ScriptPrims(IEnumerable<Entity> es, int max)
	{
		var o = new List<Prim>();
		var sc = Ed.Cs.Scene;
		foreach (var e in es)
		{
			foreach (var p in Index.PrimsOf(e))
				if (sc.Visible(p)) o.Add(p);
			// The limit is checked only after all visible prims of an entity are added, so the
			// list can pass max by the prims of the last entity.
			if (o.Count >= max) break;
		}
		return o;
	}

	internal string ScriptXform(List<Entity> es, Xf2 t, string what) 
	{
		// A pure translation goes through Ed.Move and anything else through Ed.Xform, both wrapped
		// by WithDoors; the returned text is appended after the editor's LastNote.
		string text = WithDoors(es, what, () => { if (t.PureMove) Ed.Move(es, t.Dx, t.Dy); else Ed.Xform(es, t, what); });
		gripsDirty = true;
		return Ed.LastNote + text;
	}
	internal void ScriptErase(List<Entity> es) { DoErase(es); gripsDirty = true; }
	internal void ScriptSetSelection(IEnumerable<Entity> es)
	{
		Ed.Selection.Clear();
		foreach (var e in es) Ed.Selection.Add(e);
		scUsedSel = false;
		gripsDirty = true;
		SelectionChanged?.Invoke();
	}

	internal Entity ScriptEntityAt(double x, double y)
	{
		// Dividing the pixel tolerance by View.K turns it into drawing units, so a larger K gives
		// a smaller pick radius.
		var p = Index.Pick(x, y, PickPx * Tol / View.K);
		return p == null ? null : p.Owner as Entity;
	}

	internal List<Entity> ScriptBox(double x0, double y0, double x1, double y1, bool crossing)
		=> Index.Box(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1), crossing).OfType<Entity>().ToList();

	/// <summary>Entities whose boxes meet the box of <paramref name="e"/> grown by <paramref name="pad"/>, <paramref name="e"/> included.</summary>
	internal List<Entity> Near(Entity e, double pad)
	{
		var b = Ed.Cs.BoxOf(e);
		// A null box gives an empty list; crossing mode counts any entity that touches the grown
		// box.
		return b == null ? new List<Entity>() : ScriptBox(b[0] - pad, b[1] - pad, b[2] + pad, b[3] + pad, true);
	}

	internal void ScriptZoom(double x0, double y0, double x1, double y1)
	{
		if (View == null) return;
		// Push saves the current view before Fit changes it, so ScriptZoomPrev can Pop back to it.
		View.Push();
		View.Fit(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
		// Taking 0.96 of K zooms out about 4 % so the fitted box has a margin.
		View.K *= 0.96;
		ViewChanged?.Invoke();
	}

	internal bool ScriptZoomPrev()
	{
		// Pop returning false means no saved view, and ViewChanged fires only when a view was
		// actually restored.
		if (View == null || !View.Pop()) return false;
		ViewChanged?.Invoke();
		return true;
	}
}
