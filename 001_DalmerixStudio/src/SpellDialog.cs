/*
 * Runs an interactive spell check over the drawing's text. The constructor builds the controls and
 * wires each button to a SpellRun, which `Start` creates over the chosen scope and `ShowCur`
 * redraws after every step. `Sync` enables the action buttons only while a run has a current word.
 * The undo count captured at opening limits Undo to edits made since then. `Opts` and `lastLang`
 * are static, so they carry over to later dialogs, and the `Test…` members drive buttons by name
 * and read back the shown state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>Hộp thoại kiểm chính tả chữ trong bản vẽ.</summary>
public sealed class SpellDialog : AvaDialog
{
    /// <summary>
    /// Shared by every dialog. `Settings` replaces the whole object on OK, and `Start` assigns it
    /// to each newly opened checker.
    /// </summary>
    public static SpellOptions Opts = new();
    /// <summary>
    /// When set, `Settings` passes its built dialog to this function instead of showing it modally,
    /// and treats the returned value as the modal result.
    /// </summary>
    internal static Func<Window, bool?> SettingsProbe;
    private readonly CadEditor ed;
    private readonly EditController ctl;
    /// <summary>
    /// Owned by the dialog. It is disposed before `Start` reopens it and again when the window
    /// closes.
    /// </summary>
    private SpellCheck sp;
    /// <summary>
    /// Null before the first Start and after any Reset; while it is non-null and not Done, it holds
    /// a current word.
    /// </summary>
    private SpellRun run;
    /// <summary>
    /// Baseline undo count: Undo is enabled only while the editor's count is above it.
    /// </summary>
    private int undo0;
    private readonly ComboBox scope, dict;
    private readonly TextBox notIn, sugg;
    private readonly ListBox list;
    private readonly TextBlock context, info;
    private readonly Button start, add, ign, ignAll, chg, chgAll, undoBtn;
    /// <summary>
    /// Filled by `Btn`, so `TestPress` can find any button by its Name.
    /// </summary>
    private readonly Dictionary<string, Button> named = new Dictionary<string, Button>();
    private const double LW = 280, BW = 180, CW = 474;
    /// <summary>
    /// Negative top and bottom margins pack the Settings checkboxes closely together.
    /// </summary>
    static readonly Thickness Tight = new Thickness(0, -2, 0, -2);
    static readonly IBrush FrameLine = new SolidColorBrush(Color.FromRgb(74, 85, 96), 1);

    /// <summary>
    /// Returns the English text when `Lang.En` is set, otherwise the Vietnamese.
    /// </summary>
    static string L(string vi, string en) => Lang.En ? en : vi;

    public SpellDialog(CadEditor ed, EditController ctl)
    {
        scope = new ComboBox { Width = LW };
        dict = new ComboBox { Width = LW };
        notIn = DlgUi.Box("", LW);
        sugg = DlgUi.Box("", LW);
        list = new ListBox
        {
            Width = LW,
            Height = 130,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        context = new TextBlock
        {
            Width = 460,
            MinHeight = 36,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        info = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap,
                               Width = CW, HorizontalAlignment = HorizontalAlignment.Left,
                               Margin = new Thickness(0, 6, 0, 0) };
        this.ed = ed; this.ctl = ctl; undo0 = ed.UndoCount;
        Title = L("Kiểm chính tả", "Check Spelling"); SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        scope.Name = "where"; dict.Name = "dict"; notIn.Name = "notin"; sugg.Name = "sugg";
        list.Name = "list"; context.Name = "context"; info.Name = "info";
        notIn.IsReadOnly = true;
        DlgUi.Compact(list);
        scope.ItemsSource = new List<string> { L("Cả bản vẽ", "Entire drawing"), L("Không gian / Layout đang làm", "Current space/layout"), L("Đối tượng đang chọn", "Selected objects") };
        // Defaults to "Selected objects" (index 2) when something is selected, else the whole
        // drawing (index 0).
        scope.SelectedIndex = ed.Selection.Count > 0 ? 2 : 0;
        var langs = SpellCheck.Languages();
        dict.ItemsSource = langs;
        // The preferred order is the last language used here if it is still installed, then
        // vi-Lorlefen, then the first installed language. The result is null when no language is
        // installed.
        dict.SelectedItem = lastLang != null && langs.Contains(lastLang) ? lastLang : langs.Contains("vi-Lorlefen") ? "vi-Lorlefen" : langs.FirstOrDefault();
        // The handler is attached only after the initial selection, so setting the default does
        // not call Reset (whose Sync needs the buttons created below). A later change discards the
        // run, because it was opened with the old checker, and remembers the language for the next
        // dialog.
        dict.SelectionChanged += (_, _) => { lastLang = dict.SelectedItem as string; Reset(L("Đã đổi từ điển — bấm Bắt đầu.", "Dictionary changed — press Start.")); };

        start = Btn("start", L("Bắt đầu", "Start")); add = Btn("add", L("Thêm vào từ điển", "Add to Dictionary"));
        ign = Btn("ignore", L("Bỏ qua", "Ignore")); ignAll = Btn("ignoreall", L("Bỏ qua hết", "Ignore All"));
        chg = Btn("change", L("Đổi", "Change")); chgAll = Btn("changeall", L("Đổi hết", "Change All"));
        var sett = Btn("settings", L("Thiết lập…", "Settings...")); undoBtn = Btn("undo", L("Hoàn tác", "Undo"));
        var close = Btn("cancel", L("Đóng", "Close")); close.IsCancel = true;
        start.Click += (_, _) => Start();
        // These three handlers do nothing unless a word is pending, then let `ShowCur` redraw from
        // wherever the run now points.
        add.Click += (_, _) => { if (run != null && !run.Done) { run.AddToDictionary(); ShowCur(); } };
        ign.Click += (_, _) => { if (run != null && !run.Done) { run.Ignore(); ShowCur(); } };
        ignAll.Click += (_, _) => { if (run != null && !run.Done) { run.IgnoreAll(); ShowCur(); } };
        // Uses the editable suggestion box rather than the list, so a typed replacement works;
        // empty text is ignored.
        chg.Click += (_, _) => { var t = sugg.Text ?? ""; if (run != null && !run.Done && t.Length > 0) { run.Change(t); ShowCur(); } };
        chgAll.Click += (_, _) =>
        { var t = sugg.Text ?? ""; if (run != null && !run.Done && t.Length > 0) { var n = run.ChangeAll(t); ShowCur(); info.Text = L("Đã đổi ", "Changed ")+n+L(" chỗ.", " occurrence(s).")+" "+info.Text; } };
        sett.Click += (_, _) => Settings();
        // Undoes one editor step only if it was made after the dialog opened, then drops the run
        // so the user must Start again.
        undoBtn.Click += (_, _) => { if (ed.UndoCount > undo0) { ed.Undo(); Reset(L("Đã hoàn tác lần đổi cuối — bấm Bắt đầu để kiểm lại.", "Last change undone — press Start to check again.")); } };
        close.Click += (_, _) => Close();
        // Choosing a list entry only copies it into the suggestion box; a double tap applies it at
        // once as a Change.
        list.SelectionChanged += (_, _) => { var t = list.SelectedItem as string; if (t != null) sugg.Text = t; };
        list.DoubleTapped += (_, _) => { var t = list.SelectedItem as string; if (t != null && run != null && !run.Done) { run.Change(t); ShowCur(); } };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
        var left = new StackPanel();
        left.Children.Add(Lbl(L("Kiểm ở đâu:", "Where to check:"))); left.Children.Add(scope);
        left.Children.Add(Lbl(L("Không có trong từ điển:", "Not in dictionary:"))); left.Children.Add(notIn);
        left.Children.Add(Lbl(L("Gợi ý:", "Suggestions:"))); left.Children.Add(sugg);
        list.Margin = new Thickness(0, 4, 0, 0);
        left.Children.Add(list);
        left.Children.Add(Lbl(L("Từ điển chính:", "Main dictionary:"))); left.Children.Add(dict);
        foreach (var tb in new TextBox[] { notIn, sugg }) tb.HorizontalAlignment = HorizontalAlignment.Left;
        var right = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        // Label-high spacers shift Start and the action buttons down so they line up with the
        // controls in the left column.
        right.Children.Add(Lbl(" "));
        right.Children.Add(start);
        right.Children.Add(Lbl(" "));
        foreach (var b2 in new Button[] { add, ign, ignAll, chg, chgAll }) { b2.Margin = new Thickness(0, 0, 0, 6); right.Children.Add(b2); }
        Grid.SetColumn(right, 1);
        grid.Children.Add(left); grid.Children.Add(right);
        var frame = new Border
        {
            BorderBrush = FrameLine,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            Child = context,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var bottom = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        bottom.Children.Add(Lbl(L("Ngữ cảnh", "Context")));
        bottom.Children.Add(frame);
        bottom.Children.Add(info);
        // A NaN width lets these bottom-bar buttons size to their text instead of the fixed BW
        // width.
        foreach (var b in new Button[] { sett, undoBtn, close }) { b.Width = double.NaN; b.MinWidth = 84; b.Padding = new Thickness(10,4,10,4); }
        close.Margin = new Thickness(0);
        var barBot = DlgUi.BarLR(new Control[] { sett, undoBtn }, new Button[] { close });
        var root = new StackPanel();
        root.Children.Add(grid);
        root.Children.Add(bottom);
        Content = DlgUi.Shell(root, barBot, false);
        // With no languages, the message tells apart a non-Windows system from Windows without an
        // installed dictionary.
        if (langs.Count == 0)
            info.Text = !OperatingSystem.IsWindows()
                ? L("Kiểm chính tả dùng bộ kiểm chính tả của Windows — hệ điều hành này không có.", "Spell checking uses the Windows spell checker — not available on this operating system.")
                : L("Windows chưa có từ điển chính tả nào (Cài đặt ▸ Thời gian và ngôn ngữ ▸ Ngôn ngữ).", "Windows has no spelling dictionary (Settings ▸ Time & Language ▸ Language).");
        else
            info.Text = L("Bấm Bắt đầu để kiểm chữ của TEXT, MTEXT, thuộc tính, chữ ghi đè kích thước, ô bảng.", "Press Start to check TEXT, MTEXT, attributes, dimension text overrides and table cells.");
        // Since run is still null, this disables the action buttons and sets Undo from the
        // baseline.
        Sync();
        Closed += (_, _) => sp?.Dispose();
        Opened += (_, _) => start.Focus();   // bàn phím chạy luôn không cần bấm chuột
    }

    /// <summary>
    /// Creates a fixed-width button and registers it under its name; a repeated name would replace
    /// the earlier entry.
    /// </summary>
    Button Btn(string name, string t)
    {
        var b = new Button { Content = t, Width = BW, Padding = new Thickness(0, 4, 0, 4),
                             HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Center,
                             Name = name };
        named[name] = b;
        return b;
    }
    static TextBlock Lbl(string t) => new TextBlock { Text = t, Margin = new Thickness(0, 8, 0, 3) };

    /// <summary>
    /// Unformatted copy of the shown context, read by `TestContext`.
    /// </summary>
    string ctxPlain = "";
    /// <summary>Ngữ cảnh: trước … từ sai (chữ đậm, màu lỗi) … sau.</summary>
    void SetContext(string before, string word, string after)
    {
        ctxPlain = (before ?? "") + (word ?? "") + (after ?? "");
        // A new TextBlock can have no inline collection yet, so one is created on first use.
        var inl = context.Inlines ?? (context.Inlines = new InlineCollection());
        inl.Clear();
        if (!string.IsNullOrEmpty(before)) inl.Add(new Run(before));
        if (!string.IsNullOrEmpty(word)) inl.Add(new Run(word) { FontWeight = FontWeight.Bold, Foreground = DlgUi.Err });
        if (!string.IsNullOrEmpty(after)) inl.Add(new Run(after));
    }

    /// <summary>
    /// Drops the run and clears every field, then shows `msg` and updates the buttons.
    /// </summary>
    void Reset(string msg)
    {
        run = null; notIn.Text = ""; sugg.Text = ""; list.ItemsSource = new List<string>();
        SetContext(null, null, null);
        info.Text = msg; Sync();
    }

    void Sync()
    {
        var ready = run != null && !run.Done;
        foreach (var b in new Button[] { add, ign, ignAll, chg, chgAll }) b.IsEnabled = ready;
        undoBtn.IsEnabled = ed.UndoCount > undo0;
    }

    /// <summary>
    /// Opens a fresh checker for the selected dictionary on each call. If opening fails, the
    /// translated error is shown and there is no run.
    /// </summary>
    public void Start()
    {
        sp?.Dispose();
        sp = SpellCheck.Open(dict.SelectedItem as string, out var err);
        if (sp == null) { Reset(L("Không kiểm được: ", "Cannot check spelling: ")+Lang.T(err??"")); return; }
        sp.Options = Opts;
        IEnumerable<Entity> pop = null;
        // Whole drawing: model space plus each layout's block other than model space. For scope
        // index 1, `pop` stays null when passed to SpellRun.
        if (scope.SelectedIndex == 0) { var all = new List<Entity>(ed.Doc.ModelSpace.Entities); foreach (var lo in ed.Doc.Layouts) if (lo.AssociatedBlock != null && lo.AssociatedBlock != ed.Doc.ModelSpace) all.AddRange(lo.AssociatedBlock.Entities); pop = all; }
        else if (scope.SelectedIndex == 2) pop = ed.Selection.Where(e => e.Document == ed.Doc).ToList();
        run = new SpellRun(ed, pop, sp);
        // Moves to the first flagged word before anything is displayed.
        run.Next();
        ShowCur();
    }

    /// <summary>
    /// Redraws everything from the run: a summary when it is Done, otherwise the word, its
    /// suggestions, its context and its location.
    /// </summary>
    void ShowCur()
    {
        list.ItemsSource = new List<string>(); SetContext(null, null, null);
        if (run == null) { Sync(); return; }
        if (run.Done) { notIn.Text = ""; sugg.Text = ""; info.Text = L("Đã kiểm xong chính tả", "Spelling check complete") + " (" + run.Count+L(" chữ, đã đổi ", " text item(s), changed ")+run.Changed+")."; Sync(); return; }
        var w = run.Cur.Word;
        notIn.Text = w;
        var sugs = sp.Suggest(w);
        list.ItemsSource = sugs;
        // Falls back to the word itself when there are no suggestions, so Change is never given
        // empty text from this path.
        sugg.Text = sugs.FirstOrDefault() ?? w;
        if (sugs.Count > 0) list.SelectedIndex = 0;
        var full = run.Context(out var mS, out var mL);
        // Context keeps up to 60 characters on each side, with "…" marking a cut. For example,
        // length 200, mS=100, mL=5 gives a=40 and bEnd=165: before is "…" plus 40..99, the word is
        // 100..104, and after is 105..164 plus "…".
        var a = Math.Max(0, mS-60); var bEnd = Math.Min(full.Length, mS+mL+60);
        var beforeCtx = (a>0?"…":"") + full.Substring(a, mS-a);
        var afterCtx = full.Substring(mS+mL, bEnd-(mS+mL));
        SetContext(beforeCtx, full.Substring(mS, mL), afterCtx + (bEnd<full.Length?"…":""));
        // Shows the run's description of where the hit lies, translated.
        info.Text = Lang.T(run.Hit.Where ?? "");
        ZoomTo(run.Hit.E);
        Sync();
    }

    /// <summary>
    /// Zooms to the entity's box with a margin and selects it; any exception is swallowed, so the
    /// check goes on without zooming.
    /// </summary>
    void ZoomTo(Entity e)
    {
        try
        {
            var box = ed.Cs.BoxOf(e);
            if (box == null || ctl == null) return;
            var sz = box[2]-box[0]; var szA = box[3]-box[1];
            // The margin is four times the larger side, but at least 1000. For box (0,0,50,20),
            // the margin is 1000, giving a view from (-500,-500) to (550,520).
            var pad = Math.Max(Math.Max(sz, szA)*4, 1000);
            ctl.ScriptZoom(box[0]-pad/2, box[1]-pad/2, box[2]+pad/2, box[3]+pad/2);
            ctl.ScriptSetSelection(new Entity[] { e });
        }
        catch { }
    }

    /// <summary>
    /// Static, so the last dictionary chosen by the user is kept for dialogs opened later in the
    /// session.
    /// </summary>
    static string lastLang;

    /// <summary>
    /// Builds an options dialog from the current Opts. Only an OK result replaces Opts and applies
    /// it to an open checker; the current run is not restarted.
    /// </summary>
    void Settings()
    {
        var dlg = new AvaDialog { Title = L("Thiết lập kiểm chính tả", "Check Spelling Settings"),
            SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
        CheckBox chk(string name, string text, bool check) =>
            new CheckBox { Content = text, IsChecked = check, Margin = Tight, Name = name };
        var caps = chk("caps", L("Bỏ qua từ viết HOA hết", "Ignore capitalized words"), Opts.IgnoreCaps);
        var mixed = chk("mixed", L("Bỏ qua từ hoa thường lẫn lộn", "Ignore words with mixed cases"), Opts.IgnoreMixed);
        var nums = chk("numbers", L("Bỏ qua từ có chữ số", "Ignore words with numbers"), Opts.IgnoreNumbers);
        var punct = chk("punct", L("Bỏ qua từ có dấu câu / gạch nối", "Ignore words containing punctuation"), Opts.IgnorePunct);
        var fendafen = chk("fendafen", L("Bỏ qua chữ tiếng Việt có dấu (từ điển không phải tiếng Việt)", "Ignore Vietnamese words with diacritics (non-Vietnamese dictionary)"), Opts.IgnoreVietnamese);
        var okb = DlgUi.Btn("OK", true, false); okb.Name = "ok"; okb.Width = 90;
        var nob = DlgUi.Btn(L("Thôi", "Cancel"), false, true); nob.Name = "cancel"; nob.Width = 90;
        // Setting DialogResult to true gives the OK result; Cancel just closes, so the result is
        // not true.
        okb.Click += (_, _) => { dlg.DialogResult = true; };
        nob.Click += (_, _) => { dlg.Close(); };
        var barBtn = DlgUi.Bar(new Button[] { okb, nob });
        barBtn.Margin = new Thickness(0, 10, 0, 0);
        var content = new StackPanel { Margin = new Thickness(12) };
        content.Children.Add(new TextBlock { Text = L("Tùy chọn", "Options"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        foreach (var ck in new CheckBox[] { caps, mixed, nums, punct, fendafen }) content.Children.Add(ck);
        content.Children.Add(new TextBlock { Text = L("Từ điển riêng: ", "Custom dictionary: ")+SpellCheck.CustomPath, Foreground = DlgUi.Dim, Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left });
        content.Children.Add(barBtn);
        dlg.Content = content;
        // Uses the probe when one is set, otherwise shows the dialog modally over this window.
        bool? ok = SettingsProbe is { } probe ? probe(dlg) : Dlg.ShowModal(dlg, this);
        if (ok != true) return;
        Opts = new SpellOptions { IgnoreCaps = caps.IsChecked == true, IgnoreMixed = mixed.IsChecked == true,
                                  IgnoreNumbers = nums.IsChecked == true, IgnorePunct = punct.IsChecked == true,
                                  IgnoreVietnamese = fendafen.IsChecked == true };
        if (sp != null) sp.Options = Opts;
    }

    /// <summary>
    /// Raises Click as a user press would. It returns false for a null or unknown name, or a
    /// disabled button, without doing anything.
    /// </summary>
    public bool TestPress(string name)
    {
        if (name == null || !named.TryGetValue(name, out var b) || !b.IsEnabled) return false;
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return true;
    }
    public int TestScope { get => scope.SelectedIndex; set => scope.SelectedIndex = value; }
    public string TestWord => notIn.Text ?? "";
    public string TestSuggestion { get => sugg.Text ?? ""; set => sugg.Text = value ?? ""; }
    /// <summary>
    /// Copies the current suggestions, or returns an empty list if the source is not a string
    /// sequence.
    /// </summary>
    public List<string> TestSuggestions =>
        (list.ItemsSource as IEnumerable<string>)?.ToList() ?? [];
    /// <summary>Ngữ cảnh dạng chữ thường, không định dạng.</summary>
    public string TestContext => ctxPlain;
    public string TestInfo => info.Text ?? "";
    /// <summary>
    /// Active and Done are both false when no run exists, for example after Reset.
    /// </summary>
    public bool TestActive => run != null && !run.Done;
    public bool TestDone => run != null && run.Done;
}
