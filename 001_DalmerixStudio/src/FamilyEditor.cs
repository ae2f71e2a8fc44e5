using ACadSharp;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Family editor (FAMILY): the drawing's families and the built-in templates; the selected
/// definition is edited as its JSON text and checked by evaluating it before it is kept. Nothing
/// is written to the drawing here: Result lists the kept and deleted families and the family and
/// type chosen for placing, and the command applies them in one step.
/// </summary>
public sealed class FamilyEditor : AvaDialog
{
    public FamilyEdit Result { get; } = new();

    readonly CadDocument doc;
    readonly ListBox list = new() { Name = "families", Width = 240, Height = 420 };
    readonly TextBox json = new()
    {
        Name = "json", AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, Height = 420,
        FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12
    };
    readonly ComboBox types = new() { Name = "types", Width = 200 };
    readonly TextBlock info = DlgUi.Note("");
    /// <summary>Name the shown text was loaded under, so a rename is kept with its old name.</summary>
    string shownName;

    public FamilyEditor(CadDocument d, string open)
    {
        doc = d;
        Title = Lang.T("Trình tạo family");
        var tpl = new ComboBox { Name = "template", Width = 240, ItemsSource = KtFamily.TemplateNames.ToList(), SelectedIndex = 0 };
        var fromTpl = DlgUi.Btn("Tạo từ mẫu"); fromTpl.Name = "fromtemplate";
        fromTpl.Click += (_, _) => Load(KtFamily.Template(Math.Max(0, tpl.SelectedIndex)), null);
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is string n) Load(Def(n), n); };

        var keep = DlgUi.Btn("Giữ thay đổi"); keep.Name = "keep";
        var delete = DlgUi.Btn("Xóa family"); delete.Name = "delete";
        keep.Click += (_, _) => Keep();
        delete.Click += (_, _) =>
        {
            if (list.SelectedItem is not string n) return;
            Result.Saved.RemoveAll(s => string.Equals(s.Item1.Name, n, StringComparison.OrdinalIgnoreCase));
            if (KtFamily.Get(doc, n) != null) Result.Deleted.Add(n);
            info.Text = Lang.T("Sẽ xóa family ") + n;
            Fill(null);
        };

        var left = new StackPanel { Spacing = 6 };
        left.Children.Add(list); left.Children.Add(tpl); left.Children.Add(fromTpl);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(0, 6, 0, 0) };
        tools.Children.Add(keep); tools.Children.Add(delete);
        tools.Children.Add(DlgUi.Label("Kiểu đặt:")); tools.Children.Add(types);
        var right = new StackPanel { Margin = new(12, 0, 0, 0), Width = 620 };
        right.Children.Add(json); right.Children.Add(tools); right.Children.Add(info);
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(left); body.Children.Add(right);

        var place = DlgUi.Btn("Đặt family này"); place.Name = "place";
        var ok = DlgUi.Btn("Xong", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        place.Click += (_, _) =>
        {
            var ty = types.SelectedItem as string;
            if (!Keep()) return;
            Result.PlaceFamily = shownName;
            Result.PlaceType = ty;
            DialogResult = true;
        };
        ok.Click += (_, _) => DialogResult = true;
        cancel.Click += (_, _) => Close();
        Content = DlgUi.Shell(body, DlgUi.Bar(place, ok, cancel), false);
        SizeToContent = SizeToContent.WidthAndHeight;
        Fill(open);
        if (list.SelectedItem == null) Load(KtFamily.Template(0), null);
    }

    /// <summary>The definition of name as it stands in this session: kept edit first, then the drawing.</summary>
    KtFamily.Def Def(string name)
        => Result.Saved.LastOrDefault(s => string.Equals(s.Item1.Name, name, StringComparison.OrdinalIgnoreCase))?.Item1
           ?? KtFamily.Get(doc, name);

    void Fill(string select)
    {
        var names = KtFamily.All(doc).Select(f => f.Name)
            .Where(n => !Result.Deleted.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Concat(Result.Saved.Select(s => s.Item1.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        list.ItemsSource = names;
        list.SelectedItem = names.FirstOrDefault(n => string.Equals(n, select, StringComparison.OrdinalIgnoreCase));
    }

    void Load(KtFamily.Def d, string name)
    {
        if (d == null) return;
        shownName = name;
        json.Text = KtFamily.ToJson(d);
        ShowTypes(d);
        info.Text = d.Note ?? "";
    }

    void ShowTypes(KtFamily.Def d)
    {
        types.ItemsSource = d.Types.Select(t => t.Name).ToList();
        types.SelectedIndex = d.Types.Count > 0 ? 0 : -1;
    }

    /// <summary>Reads and evaluates the text; keeps it as a pending save when it has no errors.</summary>
    bool Keep()
    {
        KtFamily.Def d;
        try { d = KtFamily.FromJson(json.Text ?? ""); }
        catch (Exception ex) { info.Text = Lang.T("Không đọc được: ") + ex.Message; return false; }
        if (string.IsNullOrWhiteSpace(d.Name)) { info.Text = Lang.T("Family cần có tên"); return false; }
        var r = KtFamily.Eval(d, d.Types.Count > 0 ? d.Types[0].Name : null, new Dictionary<string, double>());
        if (!r.Ok) { info.Text = string.Join("; ", r.Errors.Take(5)); return false; }
        Func<string, string, bool> same = (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        // A family renamed twice keeps the name it has in the drawing as its old name.
        string old = Result.Saved.FirstOrDefault(s => same(s.Item1.Name, shownName))?.Item2 ?? shownName ?? d.Name;
        Result.Saved.RemoveAll(s => same(s.Item1.Name, d.Name) || same(s.Item1.Name, shownName));
        Result.Saved.Add(Tuple.Create(d, old));
        Result.Deleted.RemoveAll(n => string.Equals(n, d.Name, StringComparison.OrdinalIgnoreCase));
        shownName = d.Name;
        ShowTypes(d);
        info.Text = Lang.T("Đã giữ family ") + d.Name + " (" + r.Boxes.Count + " khối, " + r.Solids.Count + " khối đặc)";
        Fill(d.Name);
        return true;
    }
}
