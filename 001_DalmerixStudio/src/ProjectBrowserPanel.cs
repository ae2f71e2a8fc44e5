using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Objects;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using Color = Avalonia.Media.Color;

namespace Dalmerix.Studio;

// ============================================================
// Bảng duyệt dự án: liệt kê MỌI tờ màn chiếu trong bản vẽ (mặt bằng các
// tầng, trần, 3D, 4 mặt đứng, tờ in) thành cây; click một mục là mở
// thẳng tờ đó trong tab riêng (xoay/phóng, bấm đôi để quay lại toàn nhà).
// Mỗi lần mở tính lại từ bản vẽ: cao độ/hộp cắt luôn đúng hiện tại.
// ============================================================
public sealed class ProjectBrowserPanel : DockPanel
{
    readonly MainWindow w;
    readonly TextBlock info;
    readonly TreeView tree;
    /// Các mục được ĐỂ XẾP (nhớ giữa các lần Refresh — vd sau khi tạo thêm tờ).
    readonly HashSet<string> collapsed = new();
    /// Mục lá <-> tờ mở nó (để MainWindow mở sẵn đúng tab sau "Tạo tờ trần").
    public readonly Dictionary<string, Action> Leaves = new();

    static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(216, 222, 228));
    static readonly IBrush Head = new SolidColorBrush(Color.FromRgb(232, 236, 239));
    static readonly IBrush Dim = new SolidColorBrush(Color.FromRgb(140, 152, 164));

    public ProjectBrowserPanel(MainWindow owner)
    {
        w = owner;
        info = new TextBlock { Foreground = Dim, FontSize = 11, Margin = new Thickness(6, 4, 6, 6),
            TextWrapping = TextWrapping.Wrap,
            Text = Lang.T("Bấm một mục để mở: mặt bằng tầng, 3D (toàn nhà / theo tầng), mặt đứng, tờ in.") };
        DockPanel.SetDock(info, Dock.Top);
        Children.Add(info);
        tree = new TreeView { Background = new SolidColorBrush(Color.FromRgb(30, 37, 44)), Foreground = Fg, Name = "pb_tree" };
        Children.Add(tree);
    }

    TreeViewItem Group(string key, string title)
    {
        var g = new TreeViewItem
        {
            Header = new TextBlock { Text = Lang.T(title), Foreground = Head, FontWeight = FontWeight.SemiBold },
            IsExpanded = !collapsed.Contains(key), Tag = key,
        };
        g.PropertyChanged += (s, e) => { if (e.Property == TreeViewItem.IsExpandedProperty)
            { if (g.IsExpanded) collapsed.Remove(key); else collapsed.Add(key); } };
        tree.Items.Add(g);
        return g;
    }

    TreeViewItem Sub(TreeViewItem g, string key, string title)
    {
        // Keys are paths: a sub node of group "bm_KT" with key K gets tag "bm_KT/K". Leaves under
        // it then register as "bm_KT/K/<text>".
        string k = (g.Tag as string) + "/" + key;
        var s = new TreeViewItem
        {
            Header = new TextBlock { Text = Lang.T(title), Foreground = Fg, FontWeight = FontWeight.Medium },
            IsExpanded = collapsed.Contains("+" + k), Tag = k,
        };
        s.PropertyChanged += (ss, e) => { if (e.Property == TreeViewItem.IsExpandedProperty)
            { if (s.IsExpanded) collapsed.Add("+" + k); else collapsed.Remove("+" + k); } };
        g.Items.Add(s);
        return s;
    }

    void Leaf(TreeViewItem g, string text, string sub, Action act)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent };
        row.Children.Add(new TextBlock { Text = text, Foreground = Fg });
        if (!string.IsNullOrEmpty(sub)) row.Children.Add(new TextBlock { Text = "  " + sub, Foreground = Dim });
        var item = new TreeViewItem { Header = row };
        ToolTip.SetTip(item, (object)Lang.T("Bấm để mở"));
        // Handling the tap on the header row means a click on the text runs the action, and not
        // just a click on the item.
        row.Tapped += (s, e) => { e.Handled = true; Run(act); };   // bấm đúng dòng chữ cũng mở/chọn
        item.KeyDown += (s, e) => { if (e.Key == Key.Enter) { e.Handled = true; Run(act); } };
        g.Items.Add(item);
        // The lookup key is the parent tag plus "/" plus the visible text. Two leaves with the
        // same text under one parent share a key, and the later one replaces the earlier action.
        Leaves[(g.Tag as string) + "/" + text] = act;
    }

    void Run(Action a)
    {
        // Any exception from a leaf action goes to the history line instead of leaving the click
        // handler, so one broken entry cannot take down the panel.
        try { a(); }
        catch (Exception ex) { w.AddHistory(Lang.T("Không mở được: ") + ex.Message); }
    }

    static string Elev(double mm)
    {
        // Millimetres in, metres with three decimals out. 3500 gives "+3.500", -450 gives
        // "-0.450", 0 gives "+0.000". The invariant culture keeps the decimal point a dot.
        double m = mm / 1000.0;
        return (m >= 0 ? "+" : "") + m.ToString("0.000", CultureInfo.InvariantCulture);
    }

    void ToModel()
    {
        // Plans and zooms act on Model space, so an open print layout is left first.
        if (w.CurLayout != null) w.SetLayout(null);   // đang ở tờ in -> về Model
    }

    /// Mở 1 chế độ hiển thị cho vùng x0..x1,y0..y1 (chừa lề 4%; đẩy lịch
    /// sử để Zoom Previous quay về được).
    void OpenView(int mode, double x0, double y0, double x1, double y1, string where)
    {
        // The open plan is closed before switching to Model and changing discipline, so the new
        // discipline view is prepared from a clean state.
        w.ClosePlan();                 // chiếu trần lưu ở thuộc tính bản vẽ — tắt trước khi chuẩn bị lại
        ToModel();
        w.SetDiscipline(mode);
        // The margin is 4% of each extent, added on both sides. A 20000 x 10000 region is widened
        // by 800 and 400.
        double px = (x1 - x0) * 0.04, py = (y1 - y0) * 0.04;
        // The current view is pushed before zooming, so Zoom Previous returns to where the user
        // was.
        w.View.View.Push();
        w.View.ZoomTo(x0 - px, y0 - py, x1 + px, y1 + py);
        w.AddHistory(Lang.T("Đang xem: ") + Lang.T(DisciplineView.Title(mode)) + " — " + where);
    }

    public void Refresh()
    {
        // Items and Leaves are rebuilt from scratch on every call. Entries registered by an
        // earlier Refresh do not survive it.
        tree.Items.Clear();
        Leaves.Clear();
        var doc = w.Doc;
        if (doc == null) { info.Text = Lang.T("Chưa có bản vẽ"); return; }
        info.Text = Lang.T("Bấm một mục để mở: mặt bằng tầng, 3D (toàn nhà / theo tầng), mặt đứng, tờ in.");
        List<Storey> sts;
        // Storeys without a region are counted separately in noReg. If loading fails, that storey
        // set is empty or the count is zero, and the tree still builds.
        try { sts = Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).ToList(); }
        catch { sts = new List<Storey>(); }
        int noReg = 0;
        try { noReg = Storeys.Get(KcCad.Load(doc)).Count(t => !t.HasRegion); } catch { }

        // --- Mặt bằng tầng (theo cao độ, từ trên xuống)
        var g = Group("plan", "Mặt bằng các tầng");
        // The placeholder "whole model" entry appears only when no storeys are declared at all.
        // Otherwise the same entry is added after the storey list.
        if (sts.Count == 0 && noReg == 0)
            Leaf(g, Lang.T("Toàn bộ mô hình"), Lang.T("(chưa khai báo tầng — TANG)"), () =>
            { w.ClosePlan(); ToModel(); w.View.ZoomExtents(); });
        foreach (var t in sts.OrderByDescending(q => q.Elev))
        {
            var tt = t;
            Leaf(g, t.Name, Elev(t.Elev * 1000) +
                (!w.PlanCeiling && string.Equals(w.PlanName, t.Name, StringComparison.OrdinalIgnoreCase)
                    ? Lang.T("  (đang mở)") : ""),
                () => { w.OpenPlan(tt.Name, false); });
        }
        if (noReg > 0)
            Leaf(g, string.Format(Lang.T("Tạo mặt bằng cho {0} cao độ chưa có… (MBTANG)"), noReg), "",
                () => w.StartCmd("MBTANG"));
        if (sts.Count > 0 || noReg > 0)
            Leaf(g, Lang.T("Toàn bộ mô hình"), "", () => { w.ClosePlan(); ToModel(); w.View.ZoomExtents(); });

        // --- Mặt bằng trần (tầng trên chồng xuống) — theo tầng, từ trên xuống
        if (sts.Count > 0)
        {
            var gc = Group("ceil", "Mặt bằng trần");
            foreach (var t in sts.OrderByDescending(q => q.Elev))
            {
                var tt = t;
                Leaf(gc, t.Name, Elev(t.Elev * 1000) +
                    (w.PlanCeiling && string.Equals(w.PlanName, t.Name, StringComparison.OrdinalIgnoreCase)
                        ? Lang.T("  (đang mở)") : ""),
                    () => { w.OpenPlan(tt.Name, true); });
            }
        }

        // --- Các bộ môn: MẶT BẰNG theo tầng (ở đúng VỊ TRÍ TRÊN MẶT BẰNG nhà),
        //     3D & MẶT ĐỨNG theo tầng. Nguồn: gốc + các bản sao trải ngang
        //     (KcCopy.COPYDN) — mở từng cái tách riêng.
        if (sts.Count > 0)
        {
            List<DnCad.Copy> dncs = null;
            try { dncs = DnCad.Copies(new DnCtx(w.Ed)); } catch { }   // 1 mở 4 bộ môn: đọc 1 lần
            foreach (string gk in new[] { "KT", "KC", "DN" })   // KT, KC, DN (theo dõi bộ môn)
            {
                var gb = Group("bm_" + gk, DisciplineView.GroupName(gk));
                for (int i = 0; i < DisciplineView.Views.Length; i++)
                {
                    var dv = DisciplineView.Views[i];
                    if (dv.Group != gk) continue;
                    // The index into DisciplineView.Views is itself the discipline mode handed to
                    // SetDiscipline and OpenView.
                    int mode = i;
                    var sb = Sub(gb, dv.Key, dv.Name);
                    // Điện & Thoát nước gộp nguồn: bản sao có thể thuộc hệ khác
                    // (vd bản sao Thoát nước 4 tầng ở đúng chỗ MB tầng 1) — lọc theo hệ:
                    string[] sys = dv.Key == "DIEN" ? new[] { "L", "O" }
                                 : dv.Key == "DH" ? new[] { "A" }
                                 : dv.Key == "CAP" ? new[] { "C" }
                                 : dv.Key == "THOAT" ? new[] { "T" } : null;
                    // Copies are listed only when at least one copy belongs to this view's
                    // systems. Otherwise the view falls back to one entry per storey.
                    if (sys != null && dncs != null && dncs.Any(c => sys.Contains(c.Sys)))
                    {
                        // mỗi tờ trải: theo hệ & thứ tự tầng KẾ THỪA; mở như gốc (ở vị trí đã dời)
                        foreach (var c in dncs.Where(c => sys.Contains(c.Sys))
                            .OrderBy(c => DnCad.SysOrder(c.Sys))
                            .ThenBy(c => sts.FindIndex(t => t.Name == c.Floor)))
                        {
                            var cc = c;
                            // The system name is appended only when the view merges several
                            // systems (DIEN: L and O). Without it, two copies of the same floor
                            // would show the same text and collide in Leaves.
                            string nm = c.Floor + (sys.Length > 1 ? " · " + DnCad.SysTitle(c.Sys).ToLower(CultureInfo.GetCultureInfo("vi-VN")) : "");
                            // A copy is opened at its source region shifted by its Dx/Dy offset.
                            Leaf(sb, nm, "", () => OpenView(mode, cc.X0 + cc.Dx, cc.Y0 + cc.Dy,
                                                                 cc.X1 + cc.Dx, cc.Y1 + cc.Dy, nm));
                        }
                    }
                    else foreach (var t in sts)
                    {
                        var tt = t;
                        Leaf(sb, t.Name, Elev(t.Elev * 1000), () =>
                        {
                            // KT mở CÙNG TẦNG dưới dạng tờ .dvt (xem ký hiệu/chú thích, sửa bằng
                            // lệnh KT*) — sửa tờ tự lưu lại vào Model; không có tờ thì mở vùng tầng theo bộ môn.
                            if (w.OpenPlan(tt.Name, false)) w.SetDiscipline(mode);
                            else OpenView(mode, tt.X0, tt.Y0, tt.X1, tt.Y1, tt.Name);
                        });
                    }
                }
                Leaf(gb, Lang.T("Sửa mẫu hiển thị bộ môn… (BOMONSUA)"), "", () => w.StartCmd("BOMONSUA"));
            }
        }

        // --- Cao độ (Level)
        TorvoLia.Project prj = null;
        List<Storey> levels;
        // If loading fails, prj stays null and the grid group shows the "no common grid" entry.
        try { prj = KcCad.Load(doc); levels = Storeys.Get(prj); } catch { levels = new List<Storey>(); }
        var gl = Group("level", "Cao độ (Level)");
        foreach (var t in levels)
            Leaf(gl, t.Name, Elev(t.Elev * 1000), () => w.StartCmd("TANG"));
        Leaf(gl, Lang.T("Sửa / thêm cao độ… (CAODO)"), "", () => w.StartCmd("CAODO"));

        // --- Lưới trục (Grid): 1 lưới chung, thấy ở mọi tầng như AutoCAD
        var gg = Group("grid", "Lưới trục (Grid)");
        try
        {
            var gstories = KtDatum.GridStoreys(doc);
            if (prj != null && gstories.Count > 0)
            {
                var grid = KtDatum.LoadGrid(prj);
                // The label spans the first to last axis name in each direction. First/Last throw
                // on an empty axis list; the catch below then leaves the group with only its two
                // command entries.
                Leaf(gg, grid.NX.First() + "–" + grid.NX.Last() + " × " + grid.NY.First() + "–" + grid.NY.Last(),
                    string.Format(Lang.T("{0} × {1} trục, {2} tầng"), grid.NX.Count, grid.NY.Count, gstories.Count),
                    () => w.StartCmd("QLTRUC"));
            }
            else Leaf(gg, Lang.T("Chưa có lưới trục chung"),
                Lang.T("(QLTRUC / LUOI trong vùng tầng)"), () => w.StartCmd("QLTRUC"));
        }
        catch { }
        Leaf(gg, Lang.T("Quản lý lưới trục… (QLTRUC)"), "", () => w.StartCmd("QLTRUC"));
        Leaf(gg, Lang.T("Ẩn / hiện bóng trục… (TRUCBONG)"), "", () => w.StartCmd("TRUCBONG"));

        // --- Model 3D: toàn nhà + từng tầng (hộp cắt theo dải tầng)
        var live = w.Live;
        var g3 = Group("3d", "3D");
        Leaf(g3, Lang.T("3D toàn nhà"), live != null && live.HasKt ? live.Parts + Lang.T(" khối") : "",
            () => w.Open3DView(new[] { -1.0, -1.0, 1.0 }, null, "3D"));
        // Live levels already carry Z0 in millimetres. Storey Elev is multiplied by 1000, so
        // Elev() gets millimetres either way.
        var lvls = live != null
            ? live.Levels.Select(q => Tuple.Create(q.Name, q.Z0)).ToList()
            : sts.Select(t => Tuple.Create(t.Name, t.Elev * 1000.0)).ToList();
        for (int i = 0; i < lvls.Count; i++)
        {
            int iL = i; string nlev = lvls[i].Item1;
            Leaf(g3, "3D — " + nlev, Elev(lvls[i].Item2), () =>
            {
                // The live model is fetched at click time, so the box follows the current model
                // rather than the one present at Refresh. A null model or box is reported instead
                // of opening an uncut view.
                var lv = w.LiveNow();
                var box = lv != null ? lv.LevelBox(iL) : null;
                if (box == null) { w.AddHistory(Lang.T("Chưa có mô hình 3D để đặt hộp cắt")); return; }
                w.Open3DView(new[] { -1.0, -1.0, 1.0 }, box, "3D — " + nlev);
            });
        }
        try
        {
            foreach (var vdef in KtViews3D.All(doc))
            {
                var vv = vdef;
                Leaf(g3, vv.Name, Lang.T(vv.Persp ? "góc nhìn — phối cảnh" : "góc nhìn — song song"),
                    () => w.OpenNamedView(vv));
            }
        }
        catch { }
        Leaf(g3, Lang.T("Lưu góc nhìn khung 3D… (GOCNHIN3D)"), "", () => w.StartCmd("GOCNHIN3D"));

        // --- Mặt đứng 4 hướng
        var ge = Group("elev", "Mặt đứng (4 hướng)");
        foreach (var (name, dir) in new[]
        {
            ("Mặt đứng Nam", new[] { 0.0, -1.0, 0.0 }),
            ("Mặt đứng Bắc", new[] { 0.0, 1.0, 0.0 }),
            ("Mặt đứng Đông", new[] { 1.0, 0.0, 0.0 }),
            ("Mặt đứng Tây", new[] { -1.0, 0.0, 0.0 }),
        })
            Leaf(ge, Lang.T(name), "", () => w.Open3DView(dir, null, name));

        // --- Mặt cắt / mặt đứng do Dalmerix tạo (lệnh MCAT / MDUNG).
        //     Hình được tạo lại trong Model nên chọn đủ nét; bấm là khoanh vùng
        //     đúng hình đó để người dùng thao tác — không còn phải "Khôi phục vùng".
        List<KtStair.ViewRec> vw;
        // Only records of kind MCAT are listed. Elevations are told apart by the "kind" field of
        // their parsed input.
        try { vw = KtStair.All(doc).Where(v => v.Kind == "MCAT").ToList(); } catch { vw = new List<KtStair.ViewRec>(); }
        var gc2 = Group("mcat", "Mặt cắt / mặt đứng (Dalmerix)");
        foreach (var v in vw)
        {
            KtSection.In cin = null;
            try { cin = KtSection.Parse(v.Input); } catch { }
            var elev = cin != null && cin.S("kind") == "elev";
            string nm = cin != null ? cin.S("name") : null;
            // When the input cannot be parsed or has no name, the record Id is shown instead.
            if (string.IsNullOrEmpty(nm)) nm = v.Id;
            var vv = v;
            Leaf(gc2, Lang.T(elev ? "Mặt đứng " : "Mặt cắt ") + nm, Lang.T("trên Model"), () =>
            {
                // ZoomToHandles returns false when none of the drawn shapes remain in Model.
                if (!w.ZoomToHandles(vv.Handles))
                { w.AddHistory(Lang.T("Hình đã bị xóa — chạy lại MCAT / MDUNG")); return; }
                w.AddHistory(Lang.T("Đang xem hình: ") + nm);
            });
        }
        Leaf(gc2, Lang.T("Tạo mặt cắt… (MCAT)"), "", () => w.StartCmd("MCAT"));
        Leaf(gc2, Lang.T("Tạo mặt đứng… (MDUNG)"), "", () => w.StartCmd("MDUNG"));

        // --- Kết cấu (Dalmerix): mỗi loại móng/dầm/sàn/cột… một nhóm liệt kê
        //     từng cái — chọn ở khung nhìn chính (sửa kích thước ở Thuộc tính).
        List<KcMembers.Inst> mmi = null;
        TorvoLia.Project mproj = null;
        try
        {
            mproj = KcMembers.ProjectOf(doc);
            // Members of shape Ref are left out of the list.
            mmi = KcMembers.All(doc, mproj).Where(k => k.S != KcMembers.Shape.Ref).ToList();
        }
        catch { }
        var gm = Group("kc", "Kết cấu (Dalmerix)");
        if (mmi != null)
        {
            var typeOrder = TorvoLia.Defs.FoundationTypes.Concat(TorvoLia.Defs.BeamTypes)
                .Concat(TorvoLia.Defs.BodyTypes).ToArray();
            foreach (var grp in mmi.GroupBy(k => k.It.Id)
                         .OrderBy(x => Array.IndexOf(typeOrder, x.First().It.Type))
                         .ThenBy(x => x.First().It.Name))
            {
                var it = grp.First().It;
                var ins = grp.Select(k => k.E).ToList();
                Leaf(gm, Lang.T(TorvoLia.Defs.Label[it.Type]) + " " + it.Name,
                    KcMembers.SizeText(it) + " · " + ins.Count, () =>
                {
                    ToModel();
                    w.Ed.Selection.Clear();
                    // Entities whose Document is null are no longer in the drawing, so they are
                    // left out of the selection and the zoom.
                    foreach (var e in ins) if (e.Document != null) w.Ed.Selection.Add(e);
                    // Selection is cleared, refilled, then announced, in that order, so the
                    // controller sees the final set.
                    w.Ctl.SelectionEdited();
                    w.ZoomToHandles(ins.Where(e => e.Document != null).Select(e => e.Handle));
                    w.AddHistory(Lang.T("Đã chọn ") + ins.Count + " " +
                        Lang.T(TorvoLia.Defs.Label[it.Type]).ToLowerInvariant() + " " + it.Name +
                        Lang.T(" — sửa kích thước ở bảng Thuộc tính"));
                });
            }
        }
        Leaf(gm, Lang.T("Quản lý móng… (QLM)"), "", () => w.StartCmd("QLM"));
        Leaf(gm, Lang.T("Quản lý dầm… (QLD)"), "", () => w.StartCmd("QLD"));
        Leaf(gm, Lang.T("Quản lý cột, sàn, vách, thang… (QLTH)"), "", () => w.StartCmd("QLTH"));

        // --- Tờ in bên trong Model (PAGE) + layout in chuẩn
        List<PlotPage> pages = null;
        try { pages = Plot.ModelSheets(doc); } catch { }
        if (pages != null && pages.Count > 0)
        {
            var gs = Group("sheet", "Tờ trong Model");
            foreach (var p in pages)
            {
                var pp = p;
                Leaf(gs, string.IsNullOrEmpty(p.Name) ? Lang.T("(tờ)") : p.Name, p.Title, () =>
                {
                    ToModel();
                    w.View.View.Push();
                    w.View.ZoomTo(pp.X0, pp.Y0, pp.X1, pp.Y1);
                    w.AddHistory(Lang.T("Đang xem tờ: ") + pp.Name + " " + pp.Title);
                });
            }
        }
        // The Model layout is excluded by name without regard to case. The rest are shown in tab
        // order.
        var lts = doc.Layouts.Where(l => !string.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(l => l.TabOrder).ToList();
        if (lts.Count > 0)
        {
            var gl2 = Group("layout", "Layout (tờ in)");
            foreach (var l in lts)
            {
                var ll = l;
                Leaf(gl2, l.Name, "", () => { w.SetLayout(ll); });
            }
        }
    }
}

// ============================================================
// Click hot-spot parameter (anchor đơn): vùng màn hình -> các param gắn nó
// ============================================================
internal sealed class PvHot
{
    /// <summary>
    /// Screen rectangle of a click target, paired with the parameters bound to that anchor.
    /// </summary>
    public Rect R;
    public List<PvParam> Ps;
    public PvHot(Rect r, List<PvParam> ps) { R = r; Ps = ps; }
}
