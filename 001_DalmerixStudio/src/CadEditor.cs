using System.Diagnostics;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Trình sửa của một bản vẽ đang mở: mọi thay đổi đi qua đây thành bước hoàn tác / làm lại
/// (Begin/End gom nhiều thay đổi thành một bước), giữ tập chọn, không gian đang vẽ, sửa block,
/// báo thay đổi cho cảnh và giao diện, và chặn sửa khi bản quyền ở chế độ xem.
/// </summary>
public sealed partial class CadEditor
{
    /// <summary>Một thay đổi: làm lại và hoàn tác, với các đối tượng nó chạm.</summary>
    sealed class Act { public Action Redo, Undo; public List<Entity> Touched; }

    /// <summary>Một bước hoàn tác: các thay đổi theo thứ tự, hoàn tác thì chạy ngược.</summary>
    sealed class Step
    {
        public string Name;
        public long Serial;
        public readonly List<Act> Acts = new();
        public readonly HashSet<Entity> Touched = new();
    }

    readonly List<Step> undo = new(), redo = new();
    Step open;
    int depth, joinedAt;
    long serial, savedSerial;
    bool forcedModified, inAfterStep;
    readonly Dictionary<BlockRecord, CadScene> blockScenes = new();
    List<Entity> lastErased;

    public CadEditor(CadDocument doc, CadScene cs)
    {
        Doc = doc;
        ModelCs = cs;
        Space = doc.ModelSpace;
        // Bản vẽ mở ra hiện theo trạng thái khung nhìn đã lưu (giai đoạn, phương án, nhóm làm việc, V/G).
        if (KtModelVis.HasState(doc)) KtModelVis.Apply(this);
    }

    public CadDocument Doc { get; }
    public CadScene ModelCs { get; private set; }

    /// <summary>Cảnh của không gian đang vẽ (Mô hình, Layout hay block đang sửa).</summary>
    public CadScene Cs => Space == null || Space == Doc.ModelSpace ? ModelCs : SceneOf(Space);

    /// <summary>Không gian đang vẽ: đối tượng mới vào đây.</summary>
    public BlockRecord Space { get; private set; }

    /// <summary>Đang ở một Layout (không gian giấy), không phải Mô hình hay trình sửa block.</summary>
    public bool InPaper => BlockEdit == null && Space != null && Space != Doc.ModelSpace;

    public readonly HashSet<Entity> Selection = new();

    /// <summary>Chạy một lần cuối mỗi bước (còn trong bước đang mở) với các đối tượng bước đó đã chạm.</summary>
    public Action<CadEditor, HashSet<Entity>> AfterStep { get; set; }

    /// <summary>Mọi bước đã ghi, hoàn tác hay làm lại của mọi trình sửa, với tập đối tượng chạm.</summary>
    public static event Action<CadEditor, HashSet<Entity>> AnyTouched;

    /// <summary>Bản vẽ hay cảnh đổi: giao diện vẽ lại.</summary>
    public event Action Changed;

    /// <summary>Thời gian từng phần khi dựng lại (null = không đo).</summary>
    public static Dictionary<string, double> Prof;

    /// <summary>Cộng thời gian từ t0 vào mục tên what của Prof, rồi đặt lại t0.</summary>
    public static void PT(string what, Stopwatch t0)
    {
        if (Prof == null || t0 == null) return;
        Prof[what] = (Prof.TryGetValue(what, out double ms) ? ms : 0) + t0.Elapsed.TotalMilliseconds;
        t0.Restart();
    }

    public string AutoNote { get; set; }
    public string LastNote { get; set; }
    public int Rejected { get; private set; }
    public int Discipline { get; set; }
    public long EditStamp { get; private set; }
    public Entity LikeEntity { get; set; }
    public TextStyle ChosenTextStyle { get; set; }

    /// <summary>Có thay đổi chưa lưu.</summary>
    public bool Modified => forcedModified || RealEdits;

    /// <summary>Các bước sửa thật làm bản vẽ khác lần lưu cuối.</summary>
    public bool RealEdits => TopSerial != savedSerial;

    /// <summary>Một bước bị chặn ở chế độ xem đã chạm bản vẽ: lưu cũng bị chặn.</summary>
    public bool ViewOnlyTainted { get; private set; }

    long TopSerial => undo.Count > 0 ? undo[^1].Serial : 0;

    public void SetModified() { forcedModified = true; EditStamp++; Changed?.Invoke(); }

    public void MarkSaved() { savedSerial = TopSerial; forcedModified = false; }

    public void NotifyChanged() => Changed?.Invoke();

    // ───── bước hoàn tác ─────

    public bool IsOpen => depth > 0;
    public int OpenActs => open?.Acts.Count ?? 0;
    public bool CanUndo => undo.Count > 0 && !IsOpen;
    public bool CanRedo => redo.Count > 0 && !IsOpen;
    public int UndoCount => undo.Count;
    public int RedoCount => redo.Count;
    public string UndoName => undo.Count > 0 ? undo[^1].Name : null;
    public string RedoName => redo.Count > 0 ? redo[^1].Name : null;

    /// <summary>Mốc để đếm số bước ghi sau nó (StepsSince).</summary>
    public object UndoMark() => TopSerial;

    public int StepsSince(object mark) => undo.Count(s => s.Serial > (long)mark);

    /// <summary>Mở một nhóm: mọi thay đổi tới End cùng là một bước. Lồng được.</summary>
    public void Begin(string name)
    {
        if (depth++ > 0) return;
        open = new Step { Name = name };
        joinedAt = 0;
        AutoNote = null;
    }

    /// <summary>Mở lại bước vừa ghi: mọi thay đổi tới End ghép vào bước đó (không có bước nào: như Begin).</summary>
    public void BeginJoin(string name)
    {
        if (depth > 0 || undo.Count == 0) { Begin(name); return; }
        depth = 1; open = undo[^1]; undo.RemoveAt(undo.Count - 1); joinedAt = open.Acts.Count; AutoNote = null;
    }

    /// <summary>Đóng nhóm; nhóm ngoài cùng có thay đổi thì thành một bước hoàn tác.</summary>
    public void End()
    {
        // The edit's followers run once, before the outermost group closes, on what the step touched since it opened.
        if (depth == 1 && open.Acts.Count > joinedAt && AfterStep != null && !inAfterStep)
        {
            inAfterStep = true;
            try { AfterStep(this, open.Acts.Skip(joinedAt).SelectMany(a => a.Touched).ToHashSet()); }
            finally { inAfterStep = false; EndStep(); }
            return;
        }
        EndStep();
    }

    void EndStep()
    {
        if (depth == 0 || --depth > 0) return;
        string cons = open.Acts.Count > 0 ? FollowConstraints(open.Touched) : null;
        var s = open;
        open = null;
        if (s.Acts.Count == 0) return;
        // An edit of a pinned element, or one another team member holds, is put back as before the step.
        string why = cons ?? KtPin.Violation(Doc, s.Touched);
        if (why == null) TeamCheck(s.Touched, ref why);
        if (why != null)
        {
            for (int i = s.Acts.Count - 1; i >= 0; i--) s.Acts[i].Undo();
            Rejected++;
            AutoNote = why;
            Refresh(s.Touched);
            Notify(s.Touched);
            return;
        }
        s.Serial = ++serial;
        undo.Add(s);
        redo.Clear();
        LastNote = s.Name;
        Notify(s.Touched);
    }

    /// <summary>Nhật ký nhóm làm việc ghi bước; why = lý do trả lại bước (CadEditor.Team.cs).</summary>
    partial void TeamCheck(HashSet<Entity> touched, ref string why);

    /// <summary>Đổi tên bước đang mở, hoặc bước vừa ghi.</summary>
    public void Rename(string name)
    {
        if (open != null) open.Name = name;
        else if (undo.Count > 0) undo[^1].Name = name;
        LastNote = name;
    }

    /// <summary>Hoàn tác các thay đổi của nhóm đang mở cho tới khi còn mark thay đổi.</summary>
    public void UndoOpenTo(int mark)
    {
        if (open == null) return;
        var gone = new HashSet<Entity>();
        while (open.Acts.Count > Math.Max(0, mark))
        {
            var a = open.Acts[^1];
            open.Acts.RemoveAt(open.Acts.Count - 1);
            a.Undo();
            if (a.Touched != null) gone.UnionWith(a.Touched);
        }
        Refresh(gone);
        Changed?.Invoke();
    }

    /// <summary>Bỏ cả nhóm đang mở: hoàn tác mọi thay đổi của nó, không ghi bước nào; trả số thay đổi đã bỏ.</summary>
    public int AbortOpen()
    {
        if (open == null) return 0;
        int n = open.Acts.Count;
        UndoOpenTo(0);
        open = null;
        depth = 0;
        return n;
    }

    /// <summary>Các đối tượng nhóm đang mở đã chạm tới giờ.</summary>
    public HashSet<Entity> OpenTouchedNow() => open == null ? new() : new(open.Touched);

    public bool Undo()
    {
        if (!CanUndo) return false;
        var s = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        for (int i = s.Acts.Count - 1; i >= 0; i--) s.Acts[i].Undo();
        redo.Add(s);
        Refresh(s.Touched);
        Notify(s.Touched);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo) return false;
        var s = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        foreach (var a in s.Acts) a.Redo();
        undo.Add(s);
        Refresh(s.Touched);
        Notify(s.Touched);
        return true;
    }

    /// <summary>
    /// Ghi một thay đổi vào nhóm đang mở (hoặc thành một bước riêng). run = chạy redo ngay;
    /// false = người gọi đã áp thay đổi.
    /// </summary>
    void Record(string name, Action doIt, Action undoIt, IEnumerable<Entity> touched, bool run)
    {
        bool single = open == null;
        if (single) Begin(name);
        try
        {
            if (run) doIt();
            var t = touched?.Where(e => e != null).ToList() ?? new List<Entity>();
            open.Acts.Add(new Act { Redo = doIt, Undo = undoIt, Touched = t });
            open.Touched.UnionWith(t);
            Refresh(t);
            if (!inHatchFollow) FollowHatches(t);
        }
        finally { if (single) End(); }
    }

    bool inConsFollow;

    /// <summary>Shapes tied by constraints to the edited ones follow them inside the open step; the edited
    /// shapes, each constraint's first (held) part and a symmetry axis stay. The reason when the edit breaks a constraint.</summary>
    string FollowConstraints(HashSet<Entity> touched)
    {
        if (inConsFollow || !Constraints.Any(Doc)) return null;
        var all = Constraints.Load(Doc);
        var moved = touched.Select(e => e.Handle).ToHashSet();
        var hit = all.Where(k => k.Refs.Any(r => moved.Contains(r.H))).ToList();
        if (hit.Count == 0) return null;
        var comp = Constraints.Component(all, hit);
        var held = moved.Concat(comp.Select(k => k.Refs[0].H)).Concat(comp.Where(k => k.Type == "SY").Select(k => k.Refs[2].H)).ToHashSet();
        var res = Constraints.Solve(Doc, comp, (e, i) => held.Contains(e.Handle));
        if (!res.Ok || res.Vals.Keys.Any(moved.Contains)) return "Ràng buộc: " + (res.Why ?? "đối tượng bị ràng buộc không dời được");
        inConsFollow = true;
        try { Constraints.Apply(this, res, "Hình theo ràng buộc"); }
        finally { inConsFollow = false; }
        return null;
    }

    bool inHatchFollow;
    /// <summary>Associative hatches whose boundary objects this change touched take their new boundary, in the same step.</summary>
    void FollowHatches(List<Entity> touched)
    {
        HatchFollow.Find(touched, Doc, out var follow, out _);
        if (follow.Count == 0) return;
        inHatchFollow = true;
        try
        {
            foreach (var h in follow)
                if (HatchFollow.Rebuild(h, Doc, out _) is { } paths && !HatchFollow.Same(h, paths, out _))
                    EditProps(new[] { h }, _ => HatchFollow.Apply(h, paths), "Hatch theo biên");
        }
        finally { inHatchFollow = false; }
    }

    /// <summary>Chặn sửa ở chế độ xem của bản quyền; lần bị chặn đánh dấu bản vẽ không lưu được.</summary>
    void Guard(string name)
    {
        try { LorlefenLic.Check(name); }
        catch (ViewOnlyException) { ViewOnlyTainted = true; throw; }
    }

    /// <summary>Chạy fn thành một thay đổi hoàn tác được (undo đưa về như cũ).</summary>
    public void RunFn(string name, Action fn, Action undoFn, List<Entity> touched = null)
    {
        Guard(name);
        Record(name, fn, undoFn, touched, true);
    }

    /// <summary>Một thay đổi không gắn đối tượng (vd. cờ của bộ nhớ đệm) trong nhóm đang mở.</summary>
    public void AddMarker(Action doIt, Action undoIt) => Record(open?.Name ?? "", doIt, undoIt, null, true);

    /// <summary>Cảnh theo kịp các đối tượng vừa chạm.</summary>
    void Refresh(IEnumerable<Entity> ents)
    {
        var list = ents.ToList();
        // A change that touches no object, such as a layer turned off, redraws with the layers' new state.
        if (list.Count == 0) { ModelCs.SyncLayers(); foreach (var cs in blockScenes.Values) cs.SyncLayers(); return; }
        ModelCs.Update(list);
        foreach (var cs in blockScenes.Values) cs.Update(list);
    }

    /// <summary>Báo một bước đã ghi, hoàn tác hay làm lại cho người nghe.</summary>
    void Notify(HashSet<Entity> ents)
    {
        EditStamp++;
        if (ents.Count > 0) AnyTouched?.Invoke(this, ents);
        Selection.RemoveWhere(e => e.Document == null);
        Changed?.Invoke();
    }

    // ───── không gian, cảnh ─────

    /// <summary>Cảnh của một block (Layout hay block đang sửa), dựng một lần rồi giữ.</summary>
    public CadScene SceneOf(BlockRecord b)
    {
        if (b == null || b == Doc.ModelSpace) return ModelCs;
        if (!blockScenes.TryGetValue(b, out var cs))
            blockScenes[b] = cs = CadScene.FromBlock(Doc, b, b.Layout?.Name ?? b.Name, true);
        return cs;
    }

    public void SetSpace(BlockRecord b)
    {
        Space = b ?? Doc.ModelSpace;
        Selection.Clear();
        Changed?.Invoke();
    }

    /// <summary>Dựng lại mọi cảnh từ bản vẽ (không báo giao diện).</summary>
    public void RegenScenes()
    {
        var t0 = Prof != null ? Stopwatch.StartNew() : null;
        ModelCs.RegenAll();
        PT("Model", t0);
        foreach (var cs in blockScenes.Values) cs.RegenAll();
        PT("Layouts", t0);
    }

    public void Regen() { RegenScenes(); EditStamp++; Changed?.Invoke(); }

    /// <summary>Vẽ lại màn hình, cảnh giữ nguyên.</summary>
    public void Redraw() => Changed?.Invoke();

    // ───── sửa block (BEDIT) ─────

    BlockRecord spaceBeforeBlockEdit;
    int blockEditMark;

    /// <summary>Block đang sửa (null = không sửa block).</summary>
    public BlockRecord BlockEdit { get; private set; }

    /// <summary>Số bước đã ghi từ khi mở sửa block.</summary>
    public int BlockEditSteps => BlockEdit == null ? 0 : Math.Max(0, undo.Count - blockEditMark);

    /// <summary>Lý do block không sửa được (null = sửa được).</summary>
    public static string BlockEditBlocked(CadDocument doc, BlockRecord b)
    {
        if (b == null) return "Không có block";
        if (b == doc.ModelSpace || b.Layout != null) return b.Name + " là không gian vẽ, không phải block";
        if ((b.Flags & (BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay)) != 0) return "Block " + b.Name + " là tham chiếu ngoài (XREF)";
        if (b.Name.StartsWith("*", StringComparison.Ordinal)) return "Block " + b.Name + " là block ẩn danh";
        return null;
    }

    public void BeginBlockEdit(BlockRecord b)
    {
        if (BlockEdit != null) EndBlockEdit(true);
        spaceBeforeBlockEdit = Space;
        BlockEdit = b;
        blockEditMark = undo.Count;
        StartDyn(b);
        SetSpace(b);
    }

    /// <summary>Mô hình block động của block đang sửa (CadEditor.Dyn.cs).</summary>
    partial void StartDyn(BlockRecord b);

    /// <summary>Ghi tham số block động đã soạn vào block thành một bước (CadEditor.Dyn.cs).</summary>
    partial void CommitDyn();

    partial void EndDyn();

    /// <summary>Gom các bước sửa block thành một bước; trả số bước đã gom.</summary>
    public int SaveBlockEdit()
    {
        if (BlockEdit == null) return 0;
        CommitDyn();
        int n = BlockEditSteps;
        if (n > 0)
        {
            var s = new Step { Name = "Sửa block " + BlockEdit.Name, Serial = ++serial };
            foreach (var p in undo.Skip(blockEditMark)) { s.Acts.AddRange(p.Acts); s.Touched.UnionWith(p.Touched); }
            undo.RemoveRange(blockEditMark, n);
            undo.Add(s);
            redo.Clear();
            blockEditMark = undo.Count;
            // Every insert of the block shows the new definition.
            RegenScenes();
            Changed?.Invoke();
        }
        return n;
    }

    /// <summary>Đóng sửa block: save = gom thành một bước, không thì hoàn tác hết các bước sửa.</summary>
    public void EndBlockEdit(bool save)
    {
        if (BlockEdit == null) return;
        if (save) SaveBlockEdit();
        else
        {
            while (undo.Count > blockEditMark) Undo();
            redo.Clear();
        }
        var b = BlockEdit;
        BlockEdit = null;
        EndDyn();
        blockScenes.Remove(b);
        SetSpace(spaceBeforeBlockEdit);
    }
}
