/*
 * Runs a modal dialog where the user picks a drawing field kind from a list, sets its format
 * options and gets back a ScriptCmds.FieldSpec. The kinds table supplies each entry's label,
 * variable name and property name, and decides which format controls apply. Every control change
 * goes through Refresh, which rebuilds the spec, re-evaluates a preview against the document and
 * shows the resulting field code. The busy flag stops those change handlers from firing while Pick
 * or Kind reset several controls at once. The chosen kind index is stored in UiMem whenever a spec
 * is built and restored when the dialog is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Objects;

namespace Dalmerix.Studio
{
    /// <summary>Dialog for inserting a drawing field.</summary>
    public sealed class FieldDialog : AvaDialog
    {
        /// <summary>
        /// Set only by the OK button, so it stays null when the dialog is cancelled or closed.
        /// </summary>
        public ScriptCmds.FieldSpec Result { get; private set; }

        /// <summary>
        /// Document used to evaluate variable fields and number formats for the preview.
        /// </summary>
        private readonly CadDocument doc;
        private readonly ListBox list;
        private readonly ComboBox fmt;
        private readonly ComboBox conv;
        private readonly ComboBox sep;
        private readonly ComboBox prec;
        private readonly CheckBox zs;
        private readonly TextBox pre, suf;
        private readonly TextBlock preview, code;
        /// <summary>
        /// Each entry is indexed positionally: [1] is the list label, [2] the variable name and [3]
        /// the object property name. A non-empty [3] marks a property field, and [0] is the lookup
        /// key TestPick also matches.
        /// </summary>
        private readonly List<string[]> kinds;
        /// <summary>
        /// True while code is resetting controls, so the change handlers skip Kind and Refresh
        /// until one explicit call at the end.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Date patterns, returned as-is by Fmt; the sample date shown beside each one in the combo
        /// is for display only.
        /// </summary>
        private static readonly string[] Dates =
        {
            "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm",
            "yyyy-MM-dd", "dd.MM.yyyy", "MMMM yyyy", "M/d/yyyy",
        };
        /// <summary>
        /// Pairs of format code and label for the Filename variable; Fmt returns column 0 of the
        /// selected row.
        /// </summary>
        private static readonly string[][] Files =
        {
            new[] { "%fn2", "Tên tệp (không đuôi)" },
            new[] { "%fn6", "Tên tệp + đuôi" },
            new[] { "%fn7", "Đường dẫn đủ" },
            new[] { "%fn1", "Thư mục" },
        };
        /// <summary>
        /// Text-case options for other variables; the empty code in the first row makes Fmt return
        /// an empty format.
        /// </summary>
        private static readonly string[][] Cases =
        {
            new[] { "", "Giữ nguyên" },
            new[] { "%tc1", "CHỮ HOA" },
            new[] { "%tc2", "chữ thường" },
            new[] { "%tc4", "Hoa Đầu Mỗi Từ" },
        };
        /// <summary>
        /// Unit conversion factors; an empty factor adds no conversion code to the format.
        /// </summary>
        private static readonly string[][] Convs =
        {
            new[] { "", "Giữ đơn vị bản vẽ" },
            new[] { "1e-006", "mm² → m² (× 0,000001)" },
            new[] { "0.001", "mm → m (× 0,001)" },
            new[] { "0.01", "mm² → dm² / mm → cm (× 0,01)" },
        };

        private static ComboBox Combo()
        {
            return new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        }

        public FieldDialog(CadDocument d)
        {
            doc = d;
            kinds = ScriptCmds.FieldKindList.ToList();
            Title = Lang.T("Chèn trường (FIELD)");
            Width = 640; SizeToContent = SizeToContent.Height; CanResize = false;

            // Mục lục trường — master list
            list = new ListBox { Width = 210, Height = 330, Name = "list" };
            DlgUi.Compact(list);
            // Labels are column 1 with the first letter upper-cased; this assumes every label is
            // non-empty.
            list.ItemsSource = kinds.Select(k =>
            {
                var first = char.ToUpper(k[1][0]);
                return Lang.X(first + k[1].Substring(1));
            }).ToList();

            // Controls
            var marks = new List<string>();
            // Offers precision choices 0 through 8; the selected index doubles as the digit count
            // in Fmt.
            for (var i = 0; i <= 8; i++) marks.Add(i.ToString());
            prec = Combo();
            prec.ItemsSource = marks;
            prec.Name = "prec";

            conv = Combo();
            conv.ItemsSource = Convs.Select(c => Lang.X(c[1])).ToList();
            conv.Name = "conv";

            sep = Combo();
            sep.ItemsSource = new List<string> { Lang.X("Dấu chấm  12.50"), Lang.X("Dấu phẩy  12,50") };
            sep.Name = "sep";

            fmt = Combo();
            fmt.Name = "fmt";

            zs = new CheckBox
            {
                Content = Lang.T("Bỏ số 0 cuối"),
                Name = "zeros"
            };

            pre = DlgUi.Box("", double.NaN);
            pre.Name = "pre";
            suf = DlgUi.Box("", double.NaN);
            suf.Name = "suf";

            preview = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 8, 10, 0),
                FontSize = 14,
                Name = "preview"
            };
            code = new TextBlock 
            { 
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 4, 10, 0),
                Foreground = DlgUi.Dim,
                Name = "code"
            };

            // Data form
            var form = DlgUi3.Form(new List<KeyValuePair<string, Control>>
            {
                new("Định dạng", fmt),
                new("Số chữ số lẻ", prec),
                new("Đổi đơn vị", conv),
                new("Dấu thập phân", sep),
                new("", zs),
                new("Chữ trước trường", pre),
                new("Chữ sau trường", suf),
            });
            form.ColumnDefinitions[1].Width = new GridLength(230);

            var right = new StackPanel { Width = 390 };
            right.Children.Add(new TextBlock { Text = Lang.T("Định dạng trường"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(10, 10, 10, 2) });
            right.Children.Add(form);
            right.Children.Add(new TextBlock { Text = Lang.T("Xem trước"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(10, 8, 10, 0) });
            right.Children.Add(preview);
            right.Children.Add(code);

            var body = new StackPanel { Orientation = Orientation.Horizontal };
            body.Children.Add(new Border
            {
                Child = list,
                BorderBrush = DlgUi.Frame,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10, 10, 0, 10),
                VerticalAlignment = VerticalAlignment.Top
            });
            body.Children.Add(right);

            var ok = DlgUi.Btn("Đồng ý", true, false);
            ok.Name = "ok";
            var cancel = DlgUi.Btn("Thôi", false, true);
            cancel.Name = "cancel";

            // Builds the spec before setting DialogResult, which also persists the chosen kind
            // index.
            ok.Click += (s, a) => { Result = Spec(); DialogResult = true; };
            // Closes without setting Result, leaving it null.
            cancel.Click += (s, a) => Close();

            var root = new StackPanel();
            root.Children.Add(body);
            root.Children.Add(DlgUi.Bar(ok, cancel));
            Content = root;

            // Changing the kind resets every format control through Kind, whereas the other
            // controls only refresh the preview.
            list.SelectionChanged += (s, a) => { if (!busy) Kind(); };
            foreach (var c in new[] { fmt, conv, sep, prec })
                c.SelectionChanged += (s, a) => { if (!busy) Refresh(); };
            zs.IsCheckedChanged += (s, a) => { if (!busy) Refresh(); };
            pre.TextChanging += (s, a) => { if (!busy) Refresh(); };
            suf.TextChanging += (s, a) => { if (!busy) Refresh(); };

            // Restores the last kind and clamps it into the list range, so a stale or out-of-range
            // saved index still selects a valid row.
            var saved = UiMemInt("field_kind", 0);
            Pick(Math.Max(0, Math.Min(kinds.Count - 1, saved)));
            // Scrolling is deferred to Opened because the list may not be laid out during
            // construction.
            Opened += (s, a) =>
            {
                if (list.SelectedItem != null)
                    list.ScrollIntoView(list.SelectedItem);
            };
        }

        private static int UiMemInt(string k, int def)
        {
            // A missing, unparsable or throwing UiMem lookup all yield the default.
            try { return int.TryParse(TorvoLia.UiMem.Get(k), out var v) ? v : def; }
            catch { return def; }
        }

        /// <summary>
        /// Falls back to the first kind when nothing valid is selected, so the predicates below can
        /// always index a row.
        /// </summary>
        private string[] K => list.SelectedIndex < 0 || list.SelectedIndex >= kinds.Count ? kinds[0] : kinds[list.SelectedIndex];
        private bool IsProp => K[3] != "";
        private bool IsDate
        {
            get { var n = K[2].ToLowerInvariant(); return n == "date" || n == "savedate"; }
        }
        private bool IsFile => K[2] == "Filename";

        /// <summary>
        /// Selecting under busy suppresses the SelectionChanged handler, and Kind is then called
        /// directly so the controls reset even when the index did not change and no event fires.
        /// </summary>
        private void Pick(int i)
        {
            busy = true;
            try { list.SelectedIndex = i; }
            finally { busy = false; }
            Kind();
        }

        /// <summary>
        /// Fills the format combo for the kind's family: dates, file name parts or text case.
        /// Property kinds get an empty, disabled combo and instead enable the numeric controls.
        /// </summary>
        private void Kind()
        {
            if (list.SelectedIndex < 0) return;
            busy = true;
            try
            {
                var items = new List<string>();
                if (IsDate)
                {
                    foreach (var p in Dates)
                        items.Add(p + "   (" + DateTime.Now.ToString(p) + ")");
                }
                else if (IsFile)
                {
                    foreach (var p in Files)
                        items.Add(Lang.X(p[1]));
                }
                else if (!IsProp)
                {
                    foreach (var p in Cases)
                        items.Add(Lang.X(p[1]));
                }
                fmt.ItemsSource = items;
                fmt.IsEnabled = items.Count > 0;
                fmt.SelectedIndex = items.Count > 0 ? 0 : -1;
                prec.IsEnabled = conv.IsEnabled = sep.IsEnabled = zs.IsEnabled = IsProp;
                // Area kinds start with precision 2, the mm² to m² factor and an "S = " prefix
                // with a " m²" suffix; other kinds reset to precision 0 and no conversion.
                var area = K[3] == "Area";
                prec.SelectedIndex = area ? 2 : 0;
                conv.SelectedIndex = area ? 1 : 0;
                sep.SelectedIndex = 0;
                zs.IsChecked = false;
                suf.Text = area ? " m²" : "";
                pre.Text = area ? "S = " : "";
            }
            finally { busy = false; }
            Refresh();
        }

        /// <summary>
        /// Math.Max guards against a -1 SelectedIndex when a combo has no selection.
        /// </summary>
        private string Fmt()
        {
            if (IsDate) return Dates[Math.Max(0, fmt.SelectedIndex)];
            if (IsFile) return Files[Math.Max(0, fmt.SelectedIndex)][0];
            if (!IsProp) return Cases[Math.Max(0, fmt.SelectedIndex)][0];
            // For an Area kind with its defaults (precision index 2, conversion index 1, first
            // separator, zeros unchecked), this gives "%lu2%pr2%ct8[1e-006]".
            var f = "%lu2%pr" + Math.Max(0, prec.SelectedIndex);
            var cv = Convs[Math.Max(0, conv.SelectedIndex)][0];
            if (cv != "") f += "%ct8[" + cv + "]";
            if (sep.SelectedIndex == 1) f += "%ds44";
            if (zs.IsChecked == true) f += "%zs8";
            return f;
        }

        private ScriptCmds.FieldSpec Spec()
        {
            // A failure to save the kind is ignored so building the spec still succeeds.
            try { TorvoLia.UiMem.Set("field_kind", list.SelectedIndex.ToString()); }
            catch { }
            // Exactly one of Var and Prop is set, depending on whether the kind is a property;
            // null prefix or suffix text becomes empty.
            return new ScriptCmds.FieldSpec
            {
                Var = IsProp ? null : K[2],
                Prop = IsProp ? K[3] : null,
                Fmt = Fmt(),
                Pre = pre.Text ?? "",
                Suf = suf.Text ?? ""
            };
        }

        /// <summary>
        /// Because this calls Spec, each preview refresh also saves the current kind index.
        /// </summary>
        private void Refresh()
        {
            if (list.SelectedIndex < 0) return;
            var s = Spec();
            string val;
            if (IsProp)
                val = FieldEval.NumberFormat(K[3] == "Area" ? 12345678.9 : 1234.5, s.Fmt, doc);
            else
            {
                // Builds a temporary AcVar field from the spec and evaluates it against the
                // document's Model space; a null result shows an explanatory placeholder instead.
                var f = new Field { EvaluatorId = "AcVar" };
                f.FieldCode = new FieldOps.Part { Var = s.Var, Fmt = s.Fmt }.Code;
                val = FieldEval.Eval(f, doc, "Model")
                    ?? Lang.T("(chưa có giá trị — bản vẽ chưa lưu / chưa thuộc tập bản vẽ)");
            }
            preview.Text = s.Pre + val + s.Suf;
            // The displayed code is built with no object, and for property kinds the AcVar segment
            // is swapped for an AcObjProp reference with an elided object, because the real object
            // is not known until the field is placed.
            code.Text = (IsProp ? Lang.T("Ví dụ — giá trị thật lấy từ đối tượng chọn sau khi Đồng ý.") + "\n" : "")
                + Lang.T("Mã trường: ") + "%<"
                + new FieldOps.Part { Var = s.Var, Prop = s.Prop, Fmt = s.Fmt, Obj = null }.Code
                    .Replace("\\AcVar " + s.Var, s.Prop != null ? "\\AcObjProp Object(…)." + s.Prop : "\\AcVar " + s.Var)
                + ">%";
        }

        /// <summary>
        /// Selects a kind by case-insensitive match on its key, variable or property name; empty
        /// variable and property names are skipped, so an empty key can only match column 0.
        /// Returns false when nothing matches.
        /// </summary>
        public bool TestPick(string key)
        {
            var i = kinds.FindIndex(k => string.Equals(k[0], key, StringComparison.OrdinalIgnoreCase)
                || (k[2] != "" && string.Equals(k[2], key, StringComparison.OrdinalIgnoreCase))
                || (k[3] != "" && string.Equals(k[3], key, StringComparison.OrdinalIgnoreCase)));
            if (i < 0) return false;
            Pick(i);
            return true;
        }
        /// <summary>
        /// Read-only accessors for the kind count, the preview text, the code text and a freshly
        /// built spec.
        /// </summary>
        public int TestCount => kinds.Count;
        public string TestPreview => preview.Text;
        public string TestCode => code.Text;
        public ScriptCmds.FieldSpec TestSpec() => Spec();
    }
}
