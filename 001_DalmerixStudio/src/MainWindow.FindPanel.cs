/*
 * Builds and drives a command palette that floats over the canvas. BuildFind creates the box once,
 * ShowFind sizes and opens it, and every text change calls RefreshFind, which reranks items into
 * findShown. The ListBox rows are built in the same order as findShown, so the selected index
 * picks the FindItem directly. FindKey handles the keys while the box is open, and RunFind logs
 * the query, closes the box, counts usage and starts the command. The same part also builds the
 * header find button, rich command tooltips and hover tracking, so HelpHovered can show help for
 * the command under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Dalmerix.Studio
{
    public sealed partial class MainWindow : Window
    {
        // ── find box ──

        private void BuildFind()
        {
            // Builds only once. Without a canvas host nothing is built, findBox stays null, and
            // ShowFind then returns without opening anything.
            if (findBox != null || canvasHost == null) return;

            findText = new TextBox
            {
                Watermark = Lang.T("Tìm lệnh — gõ tên (có dấu hoặc không), lệnh AutoCAD hay lệnh tắt…"),
                FontSize = 14,
                Padding = new Thickness(10, 7, 10, 7),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(6, 6, 0, 0),
            };
            findText.Name = "find_text";
            // Each edit of the text reranks the list at once, so the list always matches the
            // current query.
            findText.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBox.TextProperty) RefreshFind();
            };
            // Posted so the check runs after focus has settled on its new target. Focus or pointer
            // still inside the box, such as a click on a row, keeps it open. findBox is assigned
            // later in this method, before any focus event can fire.
            findText.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (FindOpen && !findBox!.IsKeyboardFocusWithin && !findBox.IsPointerOver)
                    CloseFind(false);
            });

            findHead = new TextBlock
            {
                FontSize = 11,
                Foreground = Tok.DimBrush,
                Margin = new Thickness(12, 7, 12, 3),
            };

            // Not focusable, so keyboard focus stays in the text box and arrow keys reach FindKey
            // and MoveFind rather than the list.
            findList = new ListBox
            {
                MaxHeight = 430,
                Background = Brushes.Transparent,
                Focusable = false,
                Padding = new Thickness(4, 0, 4, 0),
            };
            findList.Name = "find_list";
            // Overrides the theme's list highlight resources on this list only, so hovered and
            // selected rows use the app's accent and hover tokens.
            var listBrushes = new Dictionary<string, IBrush>
            {
                ["SystemControlHighlightListAccentLowBrush"] = Tok.AccentSoft,
                ["SystemControlHighlightListAccentMediumBrush"] = Tok.AccentSoftHover,
                ["SystemControlHighlightListAccentHighBrush"] = Tok.AccentSoftHover,
                ["SystemControlHighlightListLowBrush"] = Tok.HoverSoft,
                ["SystemControlHighlightListMediumBrush"] = Tok.HoverSoft,
            };
            foreach (var kv in listBrushes)
                findList.Resources[kv.Key] = ThemeAva.Map(kv.Value);
            findList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                },
            });
            // Runs whatever row is selected when the pointer is released, so it relies on the list
            // having already selected the row under the pointer.
            findList.PointerReleased += (_, _) =>
            {
                var it = SelFind();
                if (it != null) RunFind(it);
            };

            findFoot = new TextBlock
            {
                Text = Lang.T("↑ ↓ chọn · Enter chạy · F1 hướng dẫn của lệnh · Esc đóng"),
                FontSize = 11,
                Foreground = Tok.DimBrush,
                Margin = new Thickness(12, 5, 12, 7),
            };

            // Order matters: the two top children and the bottom footer are docked first, and the
            // list is added last so it fills the remaining height.
            var dock = new DockPanel();
            DockPanel.SetDock(findText, Dock.Top);
            dock.Children.Add(findText);
            DockPanel.SetDock(findHead, Dock.Top);
            dock.Children.Add(findHead);
            DockPanel.SetDock(findFoot, Dock.Bottom);
            dock.Children.Add(findFoot);
            dock.Children.Add(findList);

            findBox = new Border
            {
                Child = dock,
                Background = Tok.PanelBrush,
                BorderBrush = Tok.LineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Width = 640,
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetY = 6,
                    Blur = 24,
                    Color = Color.FromArgb(144, 0, 0, 0),
                }),
            };
            findBox.Name = "find_box";

            // Alignment, margin and ZIndex go on the wrapper returned by Scaled. The wrapper sits
            // top-centre above the canvas while the box inside stays hidden until ShowFind.
            findHost = Scaled(findBox);
            findHost.HorizontalAlignment = HorizontalAlignment.Center;
            findHost.VerticalAlignment = VerticalAlignment.Top;
            findHost.Margin = new Thickness(0, 14, 0, 0);
            findHost.ZIndex = 1000;
            findBox.IsVisible = false;
            canvasHost.Children.Add(findHost);

            // Close the find box on a pointer press outside it.
            AddHandler(PointerPressedEvent, (_, _) =>
            {
                // Registered as a tunnelling handler that also sees handled events, so a press
                // anywhere outside the box closes it even when a child control consumes the press.
                if (FindOpen && !findBox.IsPointerOver) CloseFind(false);
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        public void ShowFind(string? q = null)
        {
            BuildFind();
            if (findBox == null) return;
            CloseAc();
            // Converts the host width into unscaled units, with the scale clamped to at least 0.5.
            // For example, a 1000 px host at K = 2 gives 500, so the width is 476. A width of 100
            // or less, as before layout, falls back to 640.
            double avail = canvasHost!.Bounds.Width / Math.Max(0.5, UiScaleAva.K);
            findBox.Width = avail > 100 ? Math.Min(640, avail - 24) : 640;
            // Setting the text also fires RefreshFind through PropertyChanged. The explicit call
            // below covers the case where the text did not change.
            findText!.Text = q ?? "";
            findText.CaretIndex = (q ?? "").Length;
            RefreshFind();
            findBox.IsVisible = true;
            UxFindOpened();
            // Focus is posted so it runs after the box becomes visible. FindOpen is checked again
            // in case the box was closed in between.
            Dispatcher.UIThread.Post(() =>
            {
                if (FindOpen) findText.Focus();
            });
        }

        private void CloseFind(bool focusCmd, bool ran = false)
        {
            if (!FindOpen) return;
            // A close without running logs the typed query with no command id. RunFind has already
            // logged its own query, so it passes ran = true.
            if (!ran) UxQuery(findText!.Text, null);
            findBox!.IsVisible = false;
            if (focusCmd) CmdBox.Focus();
        }

        private void RefreshFind()
        {
            if (findList == null) return;
            string q = (findText!.Text ?? "").Trim();
            // An empty query shows the default list. Otherwise RankFind scores FindSource against
            // the query and usage counts, capped at 40 results.
            var items = q.Length == 0 ? FindDefault() : RankFind(FindSource(), q, UsedOf, 40);
            findShown = items;
            // The count gets a "+" when the cap is reached, since more may match. For example, 40
            // items show "(40+)" and 12 show "(12)".
            findHead!.Text = q.Length == 0
                ? Lang.T("DÙNG GẦN ĐÂY / HAY DÙNG") + "  ·  " + FindSource().Count + Lang.T(" lệnh tìm được")
                : items.Count == 0
                    ? Lang.T("Không thấy lệnh nào khớp \"") + q + "\""
                    : Lang.T("KẾT QUẢ") + "  (" + items.Count + (items.Count >= 40 ? "+" : "") + ")";
            findList.ItemsSource = items.Select(FindRow).ToList();
            // Preselects the top hit so Enter runs it right away. An empty list leaves no
            // selection, and SelFind then returns null.
            findList.SelectedIndex = items.Count > 0 ? 0 : -1;
        }

        private Control FindRow(FindItem it)
        {
            var row = new DockPanel { Margin = new Thickness(2, 3, 2, 3) };

            // Commands in UiCmds use their own command icon. Other items use their stored icon
            // name, or "list" when it is empty.
            Control icon = UiCmds.ContainsKey(it.Id)
                ? CmdIcon(it.Id, 20)
                : IconOf(string.IsNullOrEmpty(it.Icon) ? "list" : it.Icon, 20);
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);

            // Shows at most three aliases, docked right before the text is added, so the label
            // takes the remaining width and trims with an ellipsis.
            string[] aliases = it.Al.Take(3).ToArray();
            if (aliases.Length != 0)
            {
                var al = new TextBlock
                {
                    Text = string.Join(" · ", aliases),
                    FontFamily = UiFont.Mono,
                    FontSize = 12,
                    Foreground = Tok.AccentBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 2, 0),
                };
                DockPanel.SetDock(al, Dock.Right);
                row.Children.Add(al);
            }

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = it.Label,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Falls back to the command-line hint when WhereOf finds no location for the id.
            string where = WhereOf(it.Id) ?? Lang.T("Gõ ở dòng lệnh");
            string tip = string.IsNullOrEmpty(it.Tip) ? "" : Lang.T(it.Tip);
            text.Children.Add(new TextBlock
            {
                Text = where + (tip.Length > 0 ? "  —  " + tip : ""),
                FontSize = 11,
                Foreground = Tok.DimBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            row.Children.Add(text);

            // Passing null when there is no tip clears any tooltip on the row.
            ToolTip.SetTip(row, tip.Length > 0
                ? new TextBlock { Text = tip, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 }
                : null);
            return row;
        }

        private FindItem? SelFind()
        {
            int i = findList != null ? findList.SelectedIndex : -1;
            // Guards against an index that is -1 or no longer inside findShown.
            if (i < 0 || i >= findShown.Count) return null;
            return findShown[i];
        }

        private void MoveFind(int d)
        {
            if (findShown.Count == 0) return;
            // Clamps the move and does not wrap. For example, with 5 items at index 2, PageDown
            // gives min(4, 10) = 4. From no selection (-1), Up gives max(0, -2) = 0.
            findList!.SelectedIndex = Math.Max(0, Math.Min(findShown.Count - 1, findList.SelectedIndex + d));
            // Any exception from scrolling is ignored, so moving the selection still works.
            try { findList.ScrollIntoView(findList.SelectedIndex); } catch { }
        }

        private void RunFind(FindItem it)
        {
            // Logs the query with the chosen id first. It then closes with ran = true so the query
            // is not logged a second time, and focus returns to the command box.
            UxQuery(findText!.Text, it.Id);
            CloseFind(true, true);
            // Increments the usage count, starting at 0 for an id not seen before.
            usage[it.Id] = (usage.TryGetValue(it.Id, out int n) ? n : 0) + 1;
            // TRANGDAU and TIMLENH keep the start page. TIMLENH only closes the palette and starts
            // nothing.
            if (it.Id != "TRANGDAU" && it.Id != "TIMLENH") HideStartPage();
            if (it.Id == "TIMLENH") return;
            // Commands found in UiCmds run through RunUi, and every other id goes to StartCmd.
            if (UiCmds.ContainsKey(it.Id))
            {
                RunUi(it.Id);
                return;
            }
            StartCmd(it.Id);
        }

        private bool FindKey(KeyEventArgs e)
        {
            bool ctrl = CtrlOrCmd(e.KeyModifiers);
            // While closed, only Ctrl/Cmd+K without Shift is taken, which opens the box. Every
            // other key returns false so other handlers still get it.
            if (!FindOpen)
            {
                if (ctrl && e.Key == Key.K && (e.KeyModifiers & KeyModifiers.Shift) == 0)
                {
                    ShowFind();
                    e.Handled = true;
                    return true;
                }
                return false;
            }

            // While open, the method returns true for every key, including keys it leaves
            // unhandled.
            switch (e.Key)
            {
                case Key.Escape:
                    CloseFind(true);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    var sel = SelFind();
                    if (sel != null) RunFind(sel);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveFind(-1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    MoveFind(1);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    MoveFind(-8);
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    MoveFind(8);
                    e.Handled = true;
                    break;
                case Key.F1:
                    var help = SelFind();
                    if (help != null) ShowHelp(help.Id);
                    e.Handled = true;
                    break;
                // Ctrl/Cmd+K while open closes the box, so the shortcut toggles it. A plain K
                // falls through without being handled.
                case Key.K:
                    if (ctrl)
                    {
                        CloseFind(true);
                        e.Handled = true;
                    }
                    break;
                default:
                    // Any other key typed while focus is elsewhere in the box moves focus back to
                    // the text box, except with Ctrl/Cmd held. The key is not marked handled, so
                    // it still reaches the text box.
                    if (findText != null && !findText.IsFocused && !ctrl) findText.Focus();
                    break;
            }
            return true;
        }

        private Button BuildFindButton()
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = IconOf("find", 15);
            icon.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(icon);

            findBtnLabel = new TextBlock
            {
                Text = Lang.T("Tìm lệnh"),
                FontSize = 12,
                Foreground = Tok.DimBrush,
                Margin = new Thickness(6, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Shows ⌘K on macOS and Ctrl+K elsewhere, matching the Cmd-or-Ctrl check in FindKey.
            findBtnKey = new TextBlock
            {
                Text = OperatingSystem.IsMacOS() ? "⌘K" : "Ctrl+K",
                FontSize = 10.5,
                Foreground = Tok.DimBrush,
                Opacity = 0.8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            content.Children.Add(findBtnLabel);
            content.Children.Add(findBtnKey);

            // Not focusable, so clicking it does not take focus away from the canvas or the
            // command box.
            var btn = new Button
            {
                Content = content,
                Background = Tok.PanelBrush,
                BorderBrush = Tok.LineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(6, 3, 2, 3),
                MinHeight = 0,
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
            };
            btn.Name = "find_btn";
            ToolTip.SetTip(btn, Lang.T("Tìm lệnh theo tên (có dấu hoặc không), lệnh AutoCAD hay lệnh tắt; Enter chạy, F1 xem hướng dẫn — Ctrl+K"));
            btn.Click += (_, _) => ShowFind();
            findBtn = btn;
            return btn;
        }

        private void FitFindButton(double headW)
        {
            if (findBtnLabel == null) return;
            // Below a header width of 1100, only the icon is shown and the label and key hint are
            // hidden.
            bool wide = headW >= 1100;
            findBtnLabel.IsVisible = wide;
            findBtnKey!.IsVisible = wide;
        }

        /// <summary>
        /// Wraps a factory instead of building the panel now, so RichTipContent runs only when
        /// LazyTip invokes it.
        /// </summary>
        internal object RichTip(string id) => new LazyTip(() => RichTipContent(id));

        internal Control RichTipContent(string id)
        {
            // info stays null for ids not in UiCmds. The typed-command line is then skipped, and
            // the description can only come from Catalog.
            UiCmds.TryGetValue(id, out var info);
            var panel = new StackPanel { MaxWidth = 380 };

            var head = new DockPanel();
            var icon = CmdIcon(id, 32);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 10, 0);
            DockPanel.SetDock(icon, Dock.Left);
            head.Children.Add(icon);

            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock
            {
                Text = LabelOf(id),
                FontWeight = FontWeight.SemiBold,
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
            });
            string? typed = info?.Typed;
            if (!string.IsNullOrEmpty(typed))
            {
                titles.Children.Add(new TextBlock
                {
                    Text = Lang.T("Lệnh gõ: ") + typed,
                    FontFamily = UiFont.Mono,
                    FontSize = 12,
                    Foreground = Tok.AccentBrush,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            head.Children.Add(titles);
            panel.Children.Add(head);

            // The description prefers the UiCmds tip. Failing that, it uses the first Catalog
            // entry with the same Code and a non-empty Desc. With neither, no description is
            // shown.
            string? desc = info != null && !string.IsNullOrEmpty(info.Tip) ? Lang.T(info.Tip) : null;
            if (desc == null)
            {
                var cat = Catalog.FirstOrDefault(x => x.Code == id && !string.IsNullOrEmpty(x.Desc));
                if (cat != null) desc = Lang.T(cat.Desc);
            }
            if (desc != null)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = desc,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                });
            }

            string? where = WhereOf(id);
            if (where != null)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = where,
                    FontSize = 11,
                    Foreground = Tok.DimBrush,
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = Lang.T("F1: xem hướng dẫn lệnh này  ·  ") + (OperatingSystem.IsMacOS() ? "⌘K" : "Ctrl+K") + Lang.T(": tìm lệnh khác"),
                FontSize = 11,
                Foreground = Tok.DimBrush,
                FontStyle = FontStyle.Italic,
                Margin = new Thickness(0, 6, 0, 0),
            });
            return panel;
        }

        internal string? HoverCmd
        {
            get
            {
                // A command is reported only while its tracked control is still under the pointer,
                // so a missed exit event cannot leave a stale id.
                if (hoverCtl == null || !hoverCtl.IsPointerOver) return null;
                return hoverCmd;
            }
        }

        private void TrackHover(Control b, string id)
        {
            b.PointerEntered += (_, _) =>
            {
                hoverCmd = id;
                hoverCtl = b;
            };
            b.PointerExited += (_, _) =>
            {
                // Clears the state only if this control is still the tracked one. Entering a
                // second button before the first one's exit fires therefore keeps the second id.
                if (hoverCtl == b)
                {
                    hoverCmd = null;
                    hoverCtl = null;
                }
            };
        }

        private bool HelpHovered()
        {
            // Returns whether help was shown, so the caller can decide whether the key was
            // consumed.
            string? id = HoverCmd;
            if (id == null) return false;
            ShowHelp(id);
            return true;
        }
    }
}
