/*
 * Material dialog built on AvaDialog. The filter box and list feed Fill, and list selection feeds
 * Show into the name, attribute and colour fields. Save, Rename and Remove call KtMaterials and
 * then Done, which stores the message in note, shows it and refills the list keeping the affected
 * name. OK and Cancel set Result from the selection or from note, depending on pick mode.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Material library dialog (KTMAT): the drawing's materials with a filter; the selected one is
/// edited as name + attribute string (the same string the command line takes), saved, renamed or
/// removed. Pick mode: Result is the chosen name, null when cancelled. Otherwise Result is the
/// note of the last change, null if nothing changed.
/// </summary>
public sealed class MaterialDialog : AvaDialog
{
    public string Result { get; private set; }

    readonly CadEditor ed;
    readonly ListBox list = new() { Name = "list", Width = 260, Height = 380 };
    readonly TextBox filter = DlgUi.Box("", 260), name = DlgUi.Box(""), spec = DlgUi.Box("");
    readonly Border swatch = new() { Width = 48, Height = 24, BorderBrush = DlgUi.Frame, BorderThickness = new(1) };
    readonly TextBlock info = DlgUi.Note("");
    string note;

    public MaterialDialog(CadEditor e, bool pick, string sel)
    {
        ed = e;
        Title = Lang.T(pick ? "Chọn vật liệu" : "Vật liệu bản vẽ");
        filter.Name = "filter"; filter.Watermark = Lang.T("lọc tên vật liệu…");
        name.Name = "name"; spec.Name = "spec";
        // Refilling passes the current selection so it survives filtering when it still matches.
        filter.TextChanged += (_, _) => Fill(list.SelectedItem as string);
        list.SelectionChanged += (_, _) => Show(list.SelectedItem as string);

        var save = DlgUi.Btn("Lưu"); save.Name = "save";
        var rename = DlgUi.Btn("Đổi tên"); rename.Name = "rename";
        var remove = DlgUi.Btn("Xóa"); remove.Name = "remove";
        save.Click += (_, _) =>
        {
            string mn = (name.Text ?? "").Trim();
            // An empty name skips decoding and reports the same message as an unreadable attribute
            // string.
            var md = mn.Length == 0 ? null : DMat.Decode(mn, spec.Text ?? "");
            if (md == null) { Say(Lang.T("Chuỗi thuộc tính không đọc được")); return; }
            // A non-null string from Put replaces the success text; either way it becomes the note
            // and the list reselects the saved name.
            Done(KtMaterials.Put(ed, md) ?? "Đã lưu vật liệu \"" + mn + "\" — " + md.Describe(), mn);
        };
        rename.Click += (_, _) =>
        {
            if (list.SelectedItem is not string cur) return;
            // The trimmed new name is the one kept, so the list reselects the renamed material
            // after refilling.
            Done(KtMaterials.Rename(ed, cur, name.Text ?? "") ?? "Đã đổi tên vật liệu thành \"" + (name.Text ?? "").Trim() + "\"", (name.Text ?? "").Trim());
        };
        remove.Click += (_, _) =>
        {
            if (list.SelectedItem is not string cur) return;
            // Passing null as keep lets Fill select the first remaining name.
            Done(KtMaterials.Remove(ed, cur) ?? "Đã xóa vật liệu \"" + cur + "\"", null);
        };

        var edit = DlgUi.Grid2(110);
        DlgUi.Row(edit, "Tên:", name);
        DlgUi.Row(edit, "Thuộc tính:", spec);
        DlgUi.Row(edit, "Màu:", swatch, 48);
        DlgUi.Span(edit, DlgUi.Note("rgb=RRGGBB|pat=0..7 (" + string.Join(", ", DMat.PatNames.Select((p, i) => i + " " + p)) + ")|w=|h=|j=|jrgb=|a=|img=|cat="));
        DlgUi.Span(edit, info);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 0) };
        tools.Children.Add(save); tools.Children.Add(rename); tools.Children.Add(remove);
        DlgUi.Span(edit, tools);

        var left = new StackPanel { Spacing = 6 };
        left.Children.Add(filter); left.Children.Add(list);
        var body = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        edit.Margin = new(12, 0, 0, 0);
        body.Children.Add(left); body.Children.Add(edit);

        var ok = DlgUi.Btn(pick ? "Chọn" : "Đóng", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        ok.Click += (_, _) =>
        {
            // In pick mode OK does nothing until a name is selected.
            if (pick && list.SelectedItem is not string) return;
            Result = pick ? list.SelectedItem as string : note;
            DialogResult = true;
        };
        // Outside pick mode, Cancel still returns note, so changes already applied are reported.
        cancel.Click += (_, _) => { Result = pick ? null : note; Close(); };
        Content = DlgUi.Shell(body, pick ? DlgUi.Bar(ok, cancel) : DlgUi.Bar(ok), false);
        Width = 760; SizeToContent = SizeToContent.Height;
        Fill(sel);
    }

    void Fill(string keep)
    {
        string f = (filter.Text ?? "").Trim();
        var names = KtMaterials.All(ed.Doc).Select(m => m.Name)
            .Where(n => f.Length == 0 || n.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
        list.ItemsSource = names;
        // Keeps the requested name only if it is in the filtered list, otherwise takes the first,
        // or null when empty; setting SelectedItem raises SelectionChanged, which runs Show.
        list.SelectedItem = keep != null && names.Contains(keep) ? keep : names.FirstOrDefault();
    }

    void Show(string mn)
    {
        var m = mn == null ? null : KtMaterials.Get(ed.Doc, mn);
        name.Text = m?.Name ?? ""; spec.Text = m?.Encode() ?? "";
        // With no material, the swatch uses 0xCCCCCC grey; shifts and byte casts split 0x336699
        // into R 0x33, G 0x66, B 0x99.
        int rgb = m?.MeanRgb ?? 0xCCCCCC;
        swatch.Background = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // The info text is replaced only for a real material, so with nothing selected the last
        // message stays.
        if (m != null) info.Text = m.Describe();
    }

    void Say(string s) { info.Text = s; }

    void Done(string msg, string keep) { note = msg; Say(msg); Fill(keep); }
}
