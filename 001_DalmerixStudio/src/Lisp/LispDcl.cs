using System.Globalization;

namespace Dalmerix.Studio.Lisp;

/// <summary>Hệ hàm hộp thoại DCL (LOAD_DIALOG … DIMY_TILE) cho studio.
/// Khối lệnh (action) của mỗi sự kiện chạy trên luồng Lisp qua <see cref="LispHost"/> với bản chụp
/// giá trị control, rồi trả danh sách lệnh đổi hộp thoại về luồng UI áp dụng.</summary>
public static class LispDcl
{
    private static readonly Dictionary<int, DclFile> files = new();
    private static int nextId = 1;
    private static readonly List<LispDialog> open = new(); //★ hộp thoại đang mở (chồng)

    //★ trạng thái khung list/ảnh đang dựng giữa start_* và end_*
    private static string? listKey;
    private static int listOp, listIdx;
    private static List<string>? listItems;
    private static string? imgKey;
    private static List<int[]>? imgOps;

    //★ định dạng số bất biến cho giá trị tile
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    private static LispDialog? Cur => open.Count > 0 ? open[^1] : null;
    private static LispDialog Need(string fn) => Cur ??
        throw new LispError(fn + ": chưa có hộp thoại (new_dialog)");
    private static string Str(object? o) => o == null ? "" : o is string st ? st : LispFmt.Str(o, false);

    public static void Register(LispVm vm, LispHost host)
    {
        // ===== TẬP DCL =====
        vm.Def("LOAD_DIALOG", (v, a) => {
            LispLib.Need(a, 1, 1);
            string name = LispLib.S(a[0]);
            string? path = LispLib.FindFile(name);
            // The .dcl extension is tried only when the name has none, so "foo.txt" is never
            // turned into "foo.txt.dcl".
            if ((path == null || !File.Exists(path)) && !Path.HasExtension(name)) path = LispLib.FindFile(name + ".dcl");
            if (path == null || !File.Exists(path)) return -1;
            // The id is assigned and incremented under the same lock, so handles stay unique; a
            // failed parse returns -1 without consuming an id.
            try { var f = DclFile.Load(path); lock (files) { files[nextId] = f; return nextId++; } }
            catch (Exception e) { v.Out("\nload_dialog: " + Path.GetFileName(path) + " — " + e.Message + "\n"); return -1; }
        });
        vm.Def("UNLOAD_DIALOG", (v, a) => {
            LispLib.Need(a, 1, 1);
            if (a[0] is int fh) lock (files) files.Remove(fh);
            return null;
        });
        vm.Def("NEW_DIALOG", (v, a) => {
            LispLib.Need(a, 2, 4);
            string name = LispLib.S(a[0]);
            DclFile? f;
            // A non-integer handle maps to -1, which is never issued, so lookup fails and nil is
            // returned.
            lock (files) { if (!files.TryGetValue(a[1] is int h ? h : -1, out f)) return null; }
            if (f == null || !f.Defs.TryGetValue(name, out var def)) return null;
            if (LispUi.DialogHook == null) {
                v.Out("\nHộp thoại DCL \"" + name + "\": bản Lorlefen này chưa hiện được hộp thoại DCL.\n");
                return null;
            }
            // Dialogs built by new_dialog but never shown are dropped so Cur always refers to the
            // newest dialog.
            open.RemoveAll(x => !x.Showing); // hộp thoại cũ chưa hiện của lần dựng trước
            var dlg = new LispDialog { Name = name, Root = f.Resolve(def, 0) };
            dlg.Title = dlg.Root.Label; //★ tên hộp thoại làm tiêu đề cửa sổ
            if (a.Count > 2 && a[2] is string da && da != "") dlg.DefaultAction = da;
            // The position argument is used only when its first element is numeric; negative
            // coordinates keep the default placement.
            if (a.Count > 3 && LispLib.IsNum(LispLib.ToList(a[3]).FirstOrDefault())) {
                LispLib.Pt(a[3], out double sx, out double sy);
                if (sx >= 0 && sy >= 0) { dlg.X = (int)sx; dlg.Y = (int)sy; }
            }
            dlg.Build();
            dlg.Focus = dlg.Root.Get("initial_focus", null);
            open.Add(dlg);
            return v.T; // truthy để đoạn Lisp kiểm ((new_dialog …) T)
        });
        vm.Def("START_DIALOG", (v, a) => { //★ MODAL, blocking — khớp thực tế AutoCAD
            var dlg = Need("start_dialog");
            if (dlg.Showing) throw new LispError("start_dialog: hộp thoại đang hiện");
            var hook = LispUi.DialogHook;
            if (hook == null) { open.Remove(dlg); return -1; }
            dlg.Showing = true;
            //★ mỗi sự kiện control chạy khối action trên luồng Lisp và nhận lại lệnh đổi hộp thoại
            dlg.Fire = (key, val, reason, x, y, snap) => (List<DlgOp>)host.CallLisp(() => RunAction(v, dlg, key, val, reason, x, y, snap));
            try { host.UiModal(() => hook(dlg)); }
            finally {
                dlg.Showing = false;
                open.Remove(dlg);
                dlg.Fire = null;
            }
            // Time spent waiting on the modal dialog would otherwise count against the Lisp
            // execution budget.
            v.ResetClock(); //★ thời gian chờ hộp thoại modal không tính vào ngân sách đoạn Lisp
            //★ lỗi của khối lệnh trong hộp thoại được ném lại ở đây
            if (dlg.Error is Exception e) { dlg.Error = null; throw (e is LispError || e is LispCancel) ? e : new LispError(e.Message); }
            // Done is false when the window was closed without done_dialog, for example via the
            // title bar, so 0 is returned.
            return dlg.Done ? dlg.Status : 0; // bị đóng ngang → huỷ (AutoCAD: 0)
        });
        vm.Def("DONE_DIALOG", (v, a) => {
            var dlg = Need("done_dialog");
            // With no explicit status, the status is inferred from the tile whose action is
            // running: cancel or is_cancel gives 0, anything else gives 1.
            int st = a.Count > 0 && a[0] is int si ? si : (dlg.CurKey == "cancel" || dlg.Node(dlg.CurKey)?.Flag("is_cancel") == true ? 0 : 1);
            dlg.Done = true; dlg.Status = st;
            dlg.Pending.Add(new DlgOp { Kind = 'D', Value = st.ToString(CI) }); //★ báo UI đóng hộp thoại
            return LispLib.List(Math.Max(0, dlg.X), Math.Max(0, dlg.Y)); //★ vị trí cuối của hộp thoại
        });
        vm.Def("TERM_DIALOG", (v, a) => { //★ chấm dứt mọi hộp thoại đang mở
            foreach (var d in open.ToList()) {
                // Unshown dialogs are removed immediately; a showing one stays in the stack until
                // its start_dialog unwinds.
                if (!d.Done) { d.Done = true; d.Status = -1; d.Pending.Add(new DlgOp { Kind = 'D', Value = "-1" }); }
                // Removal during the loop is safe because the loop iterates over a ToList copy.
                if (!d.Showing) open.Remove(d);
            }
            return null;
        });
        vm.Def("ACTION_TILE", (v, a) => { //★ action có thể đổi giữa chừng — mỗi sự kiện chạy action hiện tại
            LispLib.Need(a, 2, 2);
            Need("action_tile").Actions[LispLib.S(a[0])] = LispLib.S(a[1]);
            return v.T;
        });
        vm.Def("SET_TILE", (v, a) => {
            LispLib.Need(a, 2, 2);
            var d = Need("set_tile");
            string k = LispLib.S(a[0]), val = Str(a[1]);
            SetValue(d, k, val);
            d.Pending.Add(new DlgOp { Kind = 'V', Key = k, Value = val }); //★ rỗng cũng gửi => UI xóa nội dung cũ
            return val;
        });
        vm.Def("GET_TILE", (v, a) => {
            LispLib.Need(a, 1, 1);
            var d = Need("get_tile");
            // A known key with no value yet gives "", while an unknown key gives nil.
            return d.Values.TryGetValue(LispLib.S(a[0]), out var val) ? val : (d.ByKey.ContainsKey(LispLib.S(a[0])) ? "" : null);
        });
        vm.Def("GET_ATTR", (v, a) => {
            LispLib.Need(a, 2, 2);
            var n = Need("get_attr").Node(LispLib.S(a[0]));
            return n != null && n.Attr.TryGetValue(LispLib.S(a[1]), out var av) ? av : null;
        });
        vm.Def("MODE_TILE", (v, a) => {
            LispLib.Need(a, 2, 2);
            var d = Need("mode_tile");
            string k = LispLib.S(a[0]);
            switch (LispLib.I(a[1])) {
                case 0: d.Disabled.Remove(k); d.Pending.Add(new DlgOp { Kind = 'E', Key = k, Value = "1" }); break;
                case 1: d.Disabled.Add(k); d.Pending.Add(new DlgOp { Kind = 'E', Key = k, Value = "0" }); break;
                case 2: d.Focus = k; d.Pending.Add(new DlgOp { Kind = 'F', Key = k }); break; //★ đặt tiêu điểm
                case 3: d.Pending.Add(new DlgOp { Kind = 'S', Key = k }); break;              //★ chọn toàn bộ văn bản
                case 4: d.Pending.Add(new DlgOp { Kind = 'H', Key = k }); break;              //★ highlight
            }
            return null;
        });
        vm.Def("CLIENT_DATA_TILE", (v, a) => {
            LispLib.Need(a, 2, 2);
            Need("client_data_tile").Data[LispLib.S(a[0])] = a[1]; // object: có thể là bảng hàm Lisp
            return null;
        });
        vm.Def("START_LIST", (v, a) => {
            LispLib.Need(a, 1, 3);
            var d = Need("start_list");
            listKey = LispLib.S(a[0]);
            // op 1 replaces the item at listIdx, op 2 appends, and any other value starts from
            // empty.
            listOp = a.Count > 1 && a[1] is int opi ? opi : 3; //★ 3 = thay toàn bộ (mặc định)
            listIdx = a.Count > 2 && a[2] is int ixi ? ixi : 0;
            //★ op 1/2 dựa trên danh sách cũ; op 3 bắt đầu rỗng
            listItems = listOp == 3 || !d.Lists.TryGetValue(listKey, out var old) ? new List<string>() : new List<string>(old);
            return listKey;
        });
        vm.Def("ADD_LIST", (v, a) => {
            LispLib.Need(a, 1, 1);
            // add_list outside a start_list/end_list pair is ignored and returns nil.
            if (listItems == null) return null;
            string item = Str(a[0]);
            if (listOp == 1) { if (listIdx < 0 || listIdx >= listItems.Count) return null; listItems[listIdx] = item; } //★ op1: thay một mục (chỉ số ngoài dải => nil)
            else listItems.Add(item);
            return item;
        });
        vm.Def("END_LIST", (v, a) => {
            var d = Need("end_list");
            if (listItems == null) return null;
            d.Lists[listKey!] = listItems;
            d.Pending.Add(new DlgOp { Kind = 'L', Key = listKey!, Items = new List<string>(listItems) });
            //★ popup_list thay toàn bộ nội dung: giá trị ngoài [0, count) về 0
            if (d.Node(listKey!)?.Type == "popup_list" && listOp == 3 && listItems.Count > 0) {
                if (!d.Values.TryGetValue(listKey!, out var cur) || !int.TryParse(cur, out var ix) || ix < 0 || ix >= listItems.Count)
                    d.Values[listKey!] = "0";
            }
            // Clearing the frame makes a stray add_list or end_list a no-op until the next
            // start_list.
            listItems = null; listKey = null;
            return null;
        });
        vm.Def("START_IMAGE", (v, a) => {
            LispLib.Need(a, 1, 1);
            var d = Need("start_image");
            imgKey = LispLib.S(a[0]);
            // Image ops accumulate on top of earlier ones; nothing here clears an existing image.
            imgOps = d.Images.TryGetValue(imgKey, out var old) ? new List<int[]>(old) : new();
            return imgKey;
        });
        vm.Def("FILL_IMAGE", (v, a) => {
            LispLib.Need(a, 5, 5);
            if (imgOps == null) return null;
            // Opcode 1 is a fill and 0 is a vector; both carry five integer arguments.
            imgOps.Add(new[] { 1, LispLib.I(a[0]), LispLib.I(a[1]), LispLib.I(a[2]), LispLib.I(a[3]), LispLib.I(a[4]) });
            return a[4];
        });
        vm.Def("VECTOR_IMAGE", (v, a) => {
            LispLib.Need(a, 5, 5);
            if (imgOps == null) return null;
            imgOps.Add(new[] { 0, LispLib.I(a[0]), LispLib.I(a[1]), LispLib.I(a[2]), LispLib.I(a[3]), LispLib.I(a[4]) });
            return a[4];
        });
        vm.Def("SLIDE_IMAGE", (v, a) => {
            LispLib.Need(a, 5, 5);
            if (imgOps == null) return null;
            // A slide that cannot be loaded adds nothing but still returns the file name.
            var sl = SlideFile.Load(LispLib.S(a[4]), LispLib.FindFile);
            if (sl != null) imgOps.AddRange(SlideFile.ToImageOps(sl, LispLib.I(a[0]), LispLib.I(a[1]), LispLib.I(a[2]), LispLib.I(a[3])));
            return a[4];
        });
        vm.Def("END_IMAGE", (v, a) => {
            var d = Need("end_image");
            if (imgOps == null) return null;
            d.Images[imgKey!] = imgOps;
            d.Pending.Add(new DlgOp { Kind = 'I', Key = imgKey!, Image = new List<int[]>(imgOps) });
            imgOps = null; imgKey = null;
            return null;
        });
        vm.Def("DIMX_TILE", (v, a) => {
            LispLib.Need(a, 1, 1);
            return Need("dimx_tile").Node(LispLib.S(a[0])) is DclNode nx ? (object)Cur!.WidthPx(nx) : null;
        });
        vm.Def("DIMY_TILE", (v, a) => {
            LispLib.Need(a, 1, 1);
            return Need("dimy_tile").Node(LispLib.S(a[0])) is DclNode ny ? (object)Cur!.HeightPx(ny) : null;
        });
    }

    /// <summary>Đặt giá trị tile + áp quy tắc AutoCAD (vd radio: bật một ⇒ tắt các anh em, ghi cột cha).</summary>
    private static void SetValue(LispDialog d, string k, string val)
    {
        d.Values[k] = val;
        var n = d.Node(k);
        if (n != null && n.Type == "radio_button" && d.RadioGroup.TryGetValue(k, out var host)) {
            if (val == "1") { //★ chọn một radio ⇒ các radio cùng nhóm về "0"
                // Group membership maps each radio key to its host column key; only siblings under
                // the same host are reset.
                foreach (var kv in d.RadioGroup) if (kv.Value == host && kv.Key != k) d.Values[kv.Key] = "0";
                if (d.ByKey.ContainsKey(host)) d.Values[host] = k;
            } else if (d.ByKey.ContainsKey(host) && d.Values.TryGetValue(host, out var hv) && hv == k)
                d.Values[host] = "";
        } else if (n != null && LispDialog.IsRadioHost(n.Type)) {
            // Setting the host column's value selects the radio with that key and turns off the
            // others.
            foreach (var kv in d.RadioGroup) if (kv.Value == k) d.Values[kv.Key] = kv.Key == val ? "1" : "0";
        }
    }

    /// <summary>Chạy khối action của một sự kiện (hoặc khối mặc định) trên luồng Lisp: nạp bản chụp
    /// giá trị control, đặt $KEY/$VALUE/$REASON/$DATA/$X/$Y, rồi trả các lệnh đổi hộp thoại cho UI.</summary>
    private static List<DlgOp> RunAction(LispVm vm, LispDialog d, string? key, string? val, int reason, int x, int y,
        IDictionary<string, string>? snap)
    {
        // The UI snapshot overwrites stored values first so the action reads what the user
        // currently sees; the event's own key/value then takes precedence.
        if (snap != null) foreach (var kv in snap) d.Values[kv.Key] = kv.Value; //★ đồng bộ giá trị với phía UI
        if (key != null && val != null) d.Values[key] = val;
        // Pending is cleared before the action runs so only ops produced by this event are
        // returned; DONE_DIALOG and the tile calls append to it during EvalString.
        d.Pending.Clear();
        var n = d.Node(key);
        string? act = key != null && d.Actions.TryGetValue(key, out var custom) ? custom : d.DefaultAction;
        string[] syms = { "$KEY", "$VALUE", "$REASON", "$DATA", "$X", "$Y" };
        // $KEY…$Y are saved and restored in finally so a nested or re-entrant action leaves the
        // caller's bindings intact, even when the action throws.
        var save = syms.Select(vm.Get).ToArray();
        string? prevKey = d.CurKey;
        d.CurKey = key; vm.ResetClock();
        try {
            vm.Set("$KEY", key ?? ""); vm.Set("$VALUE", val ?? ""); vm.Set("$REASON", reason);
            vm.Set("$DATA", key != null && d.Data.TryGetValue(key, out var dd) ? dd : null);
            vm.Set("$X", x); vm.Set("$Y", y);
            bool custom2 = key != null && d.Actions.ContainsKey(key);
            if (!string.IsNullOrWhiteSpace(act)) vm.EvalString(act);
            // Implicit close applies only when no action_tile was registered for accept/cancel; a
            // custom action must call done_dialog itself. Accept gives status 1, cancel or
            // is_cancel gives 0.
            if (!custom2 && !d.Done && key == "accept") { d.Done = true; d.Status = 1; d.Pending.Add(new DlgOp { Kind = 'D', Value = "1" }); }
            else if (!custom2 && !d.Done && (key == "cancel" || n?.Flag("is_cancel") == true)) { d.Done = true; d.Status = 0; d.Pending.Add(new DlgOp { Kind = 'D', Value = "0" }); }
        } catch (Exception ex) when (ex is LispError or LispCancel) { //★ lỗi Lisp đóng hộp thoại, ném lại ở start_dialog
            d.Error = ex; d.Done = true; d.Status = -1; d.Pending.Add(new DlgOp { Kind = 'D', Value = "-1" });
        } finally {
            for (int i = 0; i < syms.Length; i++) vm.Set(syms[i], save[i]); //☆ phạm vi gọi không bị ảnh hưởng
            d.CurKey = prevKey;
        }
        var req = new List<DlgOp>(d.Pending);
        d.Pending.Clear();
        return req; //★ lệnh đổi hộp thoại cho UI áp dụng
    }
}
