/*
 * Dialog for a tank's parameters, with named text boxes and combo boxes. Every edit calls Update,
 * which reads all fields into a fresh TankP, runs Checked and shows volume, inner length and any
 * warnings. Preset fills the fields with busy set, so the TextChanged events it fires do not
 * recompute half-filled data, then updates once. OK stores the checked parameters in P and sets
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp thoại "Chi tiết bể phốt / bể nước ngầm": cùng các ô như dòng lệnh (TankAsk), dung tích và
/// chiều dài lòng tự tính lại theo <see cref="TankP.Checked"/> ngay khi sửa một ô.
/// </summary>
public sealed class TankForm : AvaDialog, IDisposable
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    public TankP P;
    /// <summary>
    /// 0 adds the chamber count and layout rows and makes Read fill Cham and Layout.
    /// </summary>
    readonly int kind;
    /// <summary>
    /// Text boxes keyed by field name; Num, Put and N all use these same keys.
    /// </summary>
    readonly Dictionary<string, TextBox> box = new();
    readonly ComboBox cCham = new(), cLayout = new(), cWall = new();
    readonly TextBlock lblInfo = DlgUi.Note("");
    bool busy;

    /// <param name="S">Tỉ lệ bản vẽ, ghi ở dòng thông tin.</param>
    public TankForm(double S, int kind)
    {
        this.kind = kind;
        Title = Lang.T(kind == 0 ? "Chi tiết bể phốt" : "Chi tiết bể nước ngầm");
        DlgUi.Resizable(this, 480, 560, 420, 400);
        var g = DlgUi.Grid2(230);
        // Each number field gets a box named by its key and recomputes on every keystroke.
        void Num(string k, string label)
        {
            var t = DlgUi.Box(""); t.Name = k; box[k] = t;
            DlgUi.Row(g, label, t, 140);
            t.TextChanged += (s, e) => Update();
        }
        Num("People", "Số người dùng");
        Num("Q", kind == 0 ? "Lưu lượng nước thải (l/ng.ngđ)" : "Tiêu chuẩn dùng nước (l/ng.ngđ)");
        Num("Days", kind == 0 ? "Thời gian lưu nước (ngày)" : "Số ngày dự trữ");
        Num("Vmin", "Dung tích tối thiểu (m³)");
        if (kind == 0)
        {
            // Index 0 means 2 chambers and index 1 means 3, the same mapping used in Preset and
            // Read.
            cCham.ItemsSource = new[] { "2 ngăn", "3 ngăn" }; DlgUi.Row(g, "Số ngăn", cCham, 140);
            cLayout.ItemsSource = TankP.Layouts; DlgUi.Row(g, "Bố trí ngăn", cLayout);
        }
        cWall.ItemsSource = TankP.Walls; DlgUi.Row(g, "Tường bể", cWall, 140);
        foreach (var c in new[] { cCham, cLayout, cWall }) c.SelectionChanged += (s, e) => Update();
        Num("B", "Rộng lòng bể (mm)");
        Num("Hn", "Chiều sâu nước (mm)");
        Num("Tw", "Tường dày (mm)");
        Num("Zc", "Cao độ nắp (mm)");
        Num("Scale", "Tỉ lệ chi tiết 1:");
        DlgUi.Span(g, lblInfo);
        DlgUi.Span(g, DlgUi.Note("Dung tích tự tính theo số người; kích thước ngăn tự tính (sửa sau bằng SCT trên bản vẽ). Tỉ lệ bản vẽ 1:"
            + S.ToString("0.##", IC) + "."));
        var bOk = DlgUi.Btn("Vẽ", true); bOk.Name = "ok";
        var bCancel = DlgUi.Btn("Hủy", false, true); bCancel.Name = "cancel";
        // The warnings from Checked are discarded here; Update has already shown them.
        bOk.Click += (s, e) => { P = Read().Checked(new List<string>()); DialogResult = true; };
        bCancel.Click += (s, e) => Close();
        Content = DlgUi.Shell(g, DlgUi.Bar(bOk, bCancel));
        // Runs last, once every control and handler exists.
        Preset(TankP.Defaults(kind));
    }

    public void Dispose() { }

    /// <summary>Đổ thông số ra các ô (mở lại một bể đã vẽ).</summary>
    public void Preset(TankP p)
    {
        busy = true;
        void Put(string k, double v) => box[k].Text = v.ToString("0.##", IC);
        Put("People", p.People); Put("Q", p.Q); Put("Days", p.Days); Put("Vmin", p.Vmin);
        // A scale of zero or below is shown as 50.
        Put("B", p.B); Put("Hn", p.Hn); Put("Tw", p.Tw); Put("Zc", p.Zc); Put("Scale", p.Scale > 0 ? p.Scale : 50);
        // Any Cham other than 2 selects the three-chamber entry.
        cCham.SelectedIndex = p.Cham == 2 ? 0 : 1; cLayout.SelectedIndex = p.Layout; cWall.SelectedIndex = p.WallMat;
        busy = false;
        Update();
    }

    /// <summary>
    /// Parsed with the invariant culture, so "2,5" fails and yields def, as does an empty box.
    /// </summary>
    double N(string k, double def) =>
        double.TryParse(box[k].Text, NumberStyles.Float, IC, out var v) ? v : def;

    /// <summary>Đọc các ô như TankAsk: dung tích luôn tự tính; Checked chỉnh sau.</summary>
    TankP Read()
    {
        var q = TankP.Defaults(kind);
        // The cast truncates, so "12.7" becomes 12 people.
        q.People = (int)N("People", q.People);
        q.Q = N("Q", q.Q); q.Days = N("Days", q.Days); q.Vmin = N("Vmin", q.Vmin);
        // Max guards against SelectedIndex −1 when nothing is selected.
        if (kind == 0) { q.Cham = cCham.SelectedIndex == 0 ? 2 : 3; q.Layout = Math.Max(0, cLayout.SelectedIndex); }
        q.WallMat = Math.Max(0, cWall.SelectedIndex);
        q.B = N("B", q.B); q.Hn = N("Hn", q.Hn); q.Tw = N("Tw", q.Tw); q.Zc = N("Zc", q.Zc);
        // The fallback is 50, not the default from TankP.
        q.Scale = N("Scale", 50);
        // Auto is set whatever the fields contain.
        q.Auto = true;
        return q;
    }

    void Update()
    {
        if (busy) return;
        var warn = new List<string>();
        var q = Read().Checked(warn);
        lblInfo.Foreground = warn.Count > 0 ? DlgUi.Err : DlgUi.Dim;
        // Inner length is shown rounded to whole millimetres, and warnings follow on a second
        // line.
        lblInfo.Text = Lang.T("Dung tích ") + q.Volume.ToString("0.##", IC) + " m³ — " + Lang.T("dài lòng ") + q.L.ToString("0", IC) + " mm"
            + (warn.Count > 0 ? "\n⚠ " + string.Join("; ", warn) : "");
    }
}
