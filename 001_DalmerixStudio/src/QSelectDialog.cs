/*
 * Quick-select dialog that builds a property filter over either the whole edited space or the
 * current selection, then turns the matches into a new selection. Scope changes refill the type
 * list, and type or property changes refill the suggested values. The value box and the suggestion
 * combo mirror each other. A shared busy flag stops these handlers from re-entering while a list
 * is being rebuilt. Apply asks ScriptCmds.QMatch for the hits, optionally inverts them within the
 * chosen type, optionally merges them with the existing selection, and stores the outcome in
 * Result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Chọn nhanh — QSELECT: chọn theo thuộc tính, nối tiếp tập chọn nếu cần.</summary>
public sealed class QSelectDialog : AvaDialog
{
    private static readonly string[] Ops = { "=", "≠", "chứa" };
    private readonly CadEditor ed;
    private readonly ComboBox scope, type, prop, op, vals;
    private readonly TextBox val;
    private readonly RadioButton incl, excl;
    private readonly CheckBox append;
    private readonly TextBlock info;
    /// <summary>
    /// Parallel to the type combo's items. Index 0 is always null, meaning every type, so combo
    /// index N maps to types[N].
    /// </summary>
    private List<string> types = new() { null };  // null = mọi loại
    /// <summary>
    /// The current suggestion list, used to find the value box's text in the combo.
    /// </summary>
    private List<string> values = new();
    /// <summary>
    /// Set while code rewrites combos or the text box, so their change handlers do nothing during
    /// that time.
    /// </summary>
    private bool busy;

    /// <summary>Kết quả lựa chọn cuối cùng.</summary>
    public List<Entity> Result { get; private set; }

    private static ComboBox Combo() => new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };

    public QSelectDialog(CadEditor e)
    {
        ed = e;
        Title = Lang.T("Chọn nhanh (QSELECT)"); Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;

        scope = Combo(); type = Combo(); prop = Combo(); op = Combo(); vals = Combo();
        val = DlgUi.Box("", double.NaN);
        incl = new RadioButton { Content = Lang.T("Đưa vào tập chọn mới"), IsChecked = true, GroupName = "qselect", Margin = new Thickness(0, 8, 0, 0) };
        excl = new RadioButton { Content = Lang.T("Loại ra khỏi tập chọn mới (chọn phần không khớp)"), GroupName = "qselect", Margin = new Thickness(0, 2, 0, 0) };
        append = new CheckBox { Content = Lang.T("Thêm vào tập chọn đang có"), Margin = new Thickness(0, 8, 0, 0) };
        info = Util2Ui.Info(8);

        // tên cho kiểm thử tự động
        scope.Name = "scope"; type.Name = "type"; prop.Name = "prop"; op.Name = "op";
        val.Name = "value"; vals.Name = "values"; incl.Name = "incl"; excl.Name = "excl";
        append.Name = "append"; info.Name = "info";

        int npick = ed.Selection.Count;
        var scopes = new List<string> { Lang.T("Toàn bộ không gian đang sửa") };
        // The selection scope exists only when something is selected. That keeps Pool's index-1
        // check meaningful.
        if (npick > 0) scopes.Add(Lang.T("Tập chọn hiện tại (") + npick + ")");
        scope.ItemsSource = scopes;
        // Defaults to the current selection whenever there is one.
        scope.SelectedIndex = npick > 0 ? 1 : 0;
        prop.ItemsSource = ScriptCmds.QProps.Select(x => Lang.X(x)).ToList();
        prop.SelectedIndex = 0;
        op.ItemsSource = Ops.Select(x => Lang.X(x)).ToList();
        op.SelectedIndex = 0;

        scope.SelectionChanged += (_, _) => { if (!busy) FillTypes(); };
        type.SelectionChanged += (_, _) => { if (!busy) FillValues(); };
        prop.SelectionChanged += (_, _) => { if (!busy) FillValues(); };
        vals.SelectionChanged += (_, _) =>
        {
            // Copies a picked suggestion into the box only when it differs, which avoids a
            // redundant TextChanged round trip.
            if (!busy && vals.SelectedItem is string v && v != (val.Text ?? "")) val.Text = v;
        };
        val.TextChanged += (_, _) =>
        {
            if (busy) return;
            // Typed text that is not among the suggestions gives IndexOf -1, which clears the
            // combo's selection instead of showing a stale value.
            busy = true; vals.SelectedIndex = values.IndexOf(val.Text ?? ""); busy = false;
        };

        vals.PlaceholderText = Lang.T("Giá trị") + " …";
        vals.Width = 160; vals.Margin = new Thickness(6, 0, 0, 0);
        ToolTip.SetTip(vals, Lang.T("Giá trị") + " …");

        var ok = DlgUi.Btn("Đồng ý", true, false); ok.Name = "ok";
        ok.Click += (_, _) => Apply();
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        cancel.Click += (_, _) => Close();

        var content = new StackPanel();
        content.Children.Add(DlgUi.Lbl("Áp dụng cho:"));
        content.Children.Add(scope);
        content.Children.Add(DlgUi.Lbl("Loại đối tượng:"));
        content.Children.Add(type);
        content.Children.Add(DlgUi.Lbl("Thuộc tính:"));
        content.Children.Add(prop);
        op.HorizontalAlignment = HorizontalAlignment.Left; op.Width = 140;
        content.Children.Add(DlgUi.Lbl("Toán tử:"));
        content.Children.Add(op);
        content.Children.Add(DlgUi.Lbl("Giá trị (* ? = ký tự đại diện):"));
        var vrow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        val.VerticalAlignment = VerticalAlignment.Center;
        vals.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(vals, 1);
        vrow.Children.Add(val);
        vrow.Children.Add(vals);
        content.Children.Add(vrow);
        content.Children.Add(incl);
        content.Children.Add(excl);
        content.Children.Add(append);
        content.Children.Add(info);

        Content = DlgUi.Shell(content, DlgUi.Bar(ok, cancel), false);
        // Populates types and, through FillTypes, the values for the initial scope and property.
        FillTypes();
    }

    /// <summary>Đặt bộ lọc bằng mã (phục vụ kiểm thử); typeName null = mọi loại.</summary>
    public void TestSet(string propName, string oper, string value, string typeName = null)
    {
        // An unknown typeName gives -1 and leaves the type untouched. Changing the index fires the
        // handler, which already refills the values, and FillValues is then called again
        // explicitly.
        int ti = typeName == null ? 0 : types.IndexOf(typeName);
        if (ti >= 0) type.SelectedIndex = ti;
        int i = System.Array.IndexOf(ScriptCmds.QProps, propName);
        if (i >= 0) prop.SelectedIndex = i;
        i = System.Array.IndexOf(Ops, oper);
        if (i >= 0) op.SelectedIndex = i;
        FillValues();
        val.Text = value ?? "";
    }

    public int TestValueCount => values.Count;

    // ========== nội bộ ==========

    /// <summary>Nguồn đối tượng cần xét.</summary>
    private List<Entity> Pool()
    {
        // Index 1 is the "current selection" entry added in the constructor.
        if (scope.SelectedIndex == 1) return ed.Selection.ToList();
        // Keeps every non-viewport entity and only those viewports whose Id is above 1.
        return ed.Space.Entities.Where(x => x is not Viewport vp || vp.Id > 1).ToList();
    }

    private void FillTypes()
    {
        // Remembers the chosen type so that it survives a scope change if that type still occurs
        // in the new pool.
        string keep = TypeSel;
        var list = new List<string> { null };
        // Groups the pool by type name and sorts the names case-insensitively after the null
        // entry. Each type therefore appears once.
        foreach (var g in Pool().GroupBy(PropModel.TypeName).OrderBy(q => q.Key, System.StringComparer.CurrentCultureIgnoreCase)) list.Add(g.Key);
        busy = true;
        types = list;
        type.ItemsSource = list.Select(x => x == null ? Lang.T("Mọi loại") : Lang.X(x)).ToList();
        type.SelectedIndex = keep != null && list.Contains(keep) ? list.IndexOf(keep) : 0;
        busy = false;
        FillValues();
    }

    /// <summary>
    /// Index 0 (every type) and any out-of-range index both yield null, meaning no type filter.
    /// </summary>
    private string TypeSel => type.SelectedIndex > 0 && type.SelectedIndex < types.Count ? types[type.SelectedIndex] : null;
    private string PropSel => prop.SelectedIndex >= 0 && prop.SelectedIndex < ScriptCmds.QProps.Length
        ? ScriptCmds.QProps[prop.SelectedIndex] : null;
    private string OpSel => op.SelectedIndex >= 0 && op.SelectedIndex < Ops.Length ? Ops[op.SelectedIndex] : null;

    /// <summary>Điền nhanh danh sách giá trị có thể dùng theo thuộc tính + loại đã chọn.</summary>
    private void FillValues()
    {
        string prop = PropSel;
        // With no property chosen there is nothing to list, so the old values stay.
        if (prop == null) return;
        string keep = val.Text ?? "";
        string typeName = TypeSel;
        // Collects distinct non-null values of the property for the chosen type, sorted
        // case-insensitively and capped at 300. For example, 500 distinct layer names show only
        // the first 300.
        var list = Pool().Where(x => typeName == null || PropModel.TypeName(x) == typeName)
            .Select(x => ScriptCmds.QValue(x, prop)).Where(v => v != null).Distinct()
            .OrderBy(v => v, System.StringComparer.CurrentCultureIgnoreCase).Take(300).ToList();
        busy = true;
        values = list;
        vals.ItemsSource = list;
        // Keeps the user's text if it is still a valid value. Otherwise it takes the first
        // suggestion, or empty text when the list is empty.
        val.Text = list.Contains(keep) ? keep : (list.FirstOrDefault() ?? "");
        vals.SelectedIndex = list.IndexOf(val.Text ?? "");
        busy = false;
        info.Text = list.Count + Lang.T(" giá trị khác nhau của \"") + Lang.X(prop) + "\".";
    }

    private void Apply()
    {
        string prop = PropSel, oper = OpSel;
        string typeName = TypeSel;
        var pool = Pool();
        // The value text is passed as typed. The label says * and ? act as wildcards.
        var hit = ScriptCmds.QMatch(ed, pool, typeName, prop, oper, val.Text ?? "");
        // "Exclude" inverts within the type filter. With 10 lines and 4 circles in the pool, type
        // Line, and 3 matching lines, the result is the 7 other lines and no circles.
        var picked = excl.IsChecked == true
            ? pool.Where(x => (typeName == null || PropModel.TypeName(x) == typeName) && !hit.Contains(x)).ToList()
            : hit;
        // Existing selection comes first. Distinct drops any entity that is already selected.
        if (append.IsChecked == true) picked = ed.Selection.Concat(picked).Distinct().ToList();
        Result = picked;
        // Reports success to the caller, who then reads Result.
        DialogResult = true;
    }
}
