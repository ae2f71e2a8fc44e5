using System;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Khung WIPEOUT (biến WIPEOUTFRAME: 0=ẩn 1=hiện 2=chỉ hiện khi chọn).<para/>
///
/// Trạng thái lưu ở hai nơi: object ACAD_WIPEOUT_VARS trong từ điển gốc
/// (DisplayImageFrame) và biến WIPEOUTFRAME trong DictionaryVariables.
/// Khi có object thì object quyết định hiện/ẩn; biến chỉ phân biệt 1 và 2.
/// </summary>
public static class WipeVars {
	public const string Key = "ACAD_WIPEOUT_VARS";
	/// <summary>0=ẩn 1=hiện 2=ẩn trừ khi chọn. Ưu tiên object; không có object thì
	/// dùng biến; biến thiếu hoặc sai thì mặc định hiện.</summary>
	public static int Get(CadDocument doc) {
		// With no document, the frame is reported as shown.
		if (doc == null) return 1;
		// An error reading the variable is treated the same as a missing variable.
		string vs = null; try { if (doc.DictionaryVariables != null) vs = doc.DictionaryVariables.GetValue("WIPEOUTFRAME"); } catch { }
		int vi = -1;
		// Text that does not parse becomes -1, which counts as invalid below.
		if (vs != null && !int.TryParse(vs.Trim(), out vi)) vi = -1;
		WipeoutVariables o;
		if (doc.RootDictionary.TryGetEntry<WipeoutVariables>(Key, out o))
			return o.DisplayImageFrame ? (vi == 2 ? 2 : 1) : 0;
		return vi >= 0 && vi <= 2 ? vi : 1; // không có object ⇒ theo biến; biến không hợp lệ ⇒ hiện
	}
	/// <summary>Tạo object nếu chưa có, đặt DisplayImageFrame và ghi biến WIPEOUTFRAME.</summary>
	public static void Set(CadDocument doc, int v) {
		if (doc == null) return;
		WipeoutVariables o;
		// The object is created and registered under Key only when missing, so repeated calls
		// reuse one object.
		if (!doc.RootDictionary.TryGetEntry<WipeoutVariables>(Key, out o)) { o = new WipeoutVariables(); o.Name = Key; doc.RootDictionary.Add(o); }
		// Both 1 and 2 turn the frame on, so only the variable written next tells them apart.
		o.DisplayImageFrame = v != 0;
		try { if (doc.DictionaryVariables != null) doc.DictionaryVariables.AddOrUpdateVariable("WIPEOUTFRAME", v.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }
	}
	/// <summary>Như Set nhưng hoàn tác được bằng Ctrl+Z.</summary>
	public static void SetUndoable(CadEditor ed, int v) {
		CadDocument doc = ed.Doc;
		// Earlier state is captured before redo runs, so undo can restore exactly what was there.
		WipeoutVariables o; bool had = doc.RootDictionary.TryGetEntry<WipeoutVariables>(Key, out o);
		// oldObj is false when no object existed. In that case undo removes the object instead of
		// restoring this value.
		bool oldObj = had && o.DisplayImageFrame; string oldVar = null;
		try { if (doc.DictionaryVariables != null) oldVar = doc.DictionaryVariables.GetValue("WIPEOUTFRAME"); } catch { }
		// After changing the setting, every entity is passed to Cs.Update, so the frames redraw in
		// the new state.
		Action redo = () => { Set(doc, v); ed.Cs.Update(doc.Entities.ToList()); };
		Action undo = () => {
			WipeoutVariables o2; bool has2 = doc.RootDictionary.TryGetEntry<WipeoutVariables>(Key, out o2);
			// If the object did not exist before, undo removes it rather than just switching it
			// off.
			if (!had) { if (has2) doc.RootDictionary.Remove(Key); }
			else if (has2) o2.DisplayImageFrame = oldObj;
			// A variable that was absent before is removed, not written back as a value.
			try { var dv = doc.DictionaryVariables; if (dv != null) { if (oldVar == null) dv.Remove("WIPEOUTFRAME"); else dv.AddOrUpdateVariable("WIPEOUTFRAME", oldVar); } } catch { }
			ed.Cs.Update(doc.Entities.ToList()); };
		ed.RunFn("WIPEOUTFRAME " + v, redo, undo, null);
	}
	/// <summary>Block có chứa WIPEOUT thì tắt khung wipeout của bản vẽ.</summary>
	public static void LibraryOff(CadDocument doc, BlockRecord b) {
		// Does nothing when the frame is already hidden or there is no block.
		if (b == null || Get(doc) == 0) return;
		// Only a block that directly holds a Wipeout entity turns the frames off.
		if (b.Entities.Any(e => e is Wipeout)) Set(doc, 0);
	}
	/// <summary>Đang hiện khung (1) thì chuyển sang chỉ hiện khi chọn (2).</summary>
	public static void SectionOn(CadDocument doc) {
		// Only 1 becomes 2; a state of 0 or 2 is left unchanged.
		if (Get(doc) == 1) Set(doc, 2);
	}
}
