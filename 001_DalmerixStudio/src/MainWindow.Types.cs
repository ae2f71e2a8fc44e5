/*
 * Nested helper types of the window. Plain data holders carry chat, document-tab, command,
 * find-result and usability-task state. LazyTip builds its tooltip content only when it is first
 * shown, and the shared Fns instance supplies small predicates and selectors over plan parts,
 * entities and JSON. The scope classes keep their values (owner, act, spec, index, offsets) in
 * fields so their methods can run later. MbtdLoadScope writes a built layout into the shared
 * TorvoLia.PlanState, MbtdLayoutScope reads layouts back from it, and StudioScope and OrbitScope
 * drive the editor and the 3D pane.
 */
using System ;
using System.Collections.Concurrent ;
using System.Collections.Generic ;
using System.Globalization ;
using System.IO.Compression ;
using System.Linq ;
using System.Net.Http ;
using System.Net.Sockets ;
using System.Security.Cryptography ;
using System.Text.Json.Nodes ;
using System.Text.RegularExpressions ;
using ACadSharp ;
using ACadSharp.Entities ;
using ACadSharp.IO ;
using ACadSharp.Objects ;
using ACadSharp.Tables ;
using Avalonia ;
using Avalonia.Controls ;
using Avalonia.Controls.ApplicationLifetimes ;
using Avalonia.Input ;
using Avalonia.Layout ;
using Avalonia.Media ;
using Avalonia.Platform.Storage ;
using Avalonia.Styling ;
using Avalonia.Themes.Fluent ;
using Dalmerix.Studio.Lisp ;
using SkiaSharp ;
using PathIO = System.IO.Path ;
using Btn = Avalonia.Controls.Primitives.ToggleButton ;
using ParseNode = System.Text.Json.Nodes.JsonNode ;
using Vp = ACadSharp.Entities.Viewport ;

namespace Dalmerix.Studio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Makes a grid with two equal star-width columns and adds it to the parent before
        /// returning it, so the caller fills a grid that is already attached.
        /// </summary>
        internal static Grid MbtdCheckGrid(Panel parent)
        {
            Grid cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            parent.Children.Add(cards);
            return cards;
        }

        /// <summary>
        /// The label text goes through Lang.T for translation, and the 8-unit right margin keeps it
        /// apart from the control placed beside it.
        /// </summary>
        internal static TextBlock MbtdLabel(string t)
        {
            return new TextBlock { Text = Lang.T(t), Foreground = MbFg, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) };
        }

        private sealed class AiCtl
        {
            public Control C;
            public string Kind;
            public string Label;
        }

        private sealed class ChatMsg
        {
            public string Role;
            public string Text;
            public string State;
            public string Name;
            public string Input;
            public string Output;
            public AssistantGallebex.Reply Reply;
            public bool Done;
            public bool Open;
            public int Steps;
            public List<string> Files;
            public string Id;
            public List<DrawCheck.Item> Audit;
            public HashSet<string> OpenGroups;
        }

        /// <summary>
        /// Log starts as an empty list, so a new session can be appended to without a null check.
        /// </summary>
        private sealed class ChatSession
        {
            public AiAgent Agent;
            public string Path;
            public bool Loaded;
            public string Note;
            public List<ChatMsg> Log = new List<ChatMsg>();
        }

        private sealed class AcItem
        {
            public string Typed;
            public string Id;
            public string Label;
            public bool Primary;
        }

        internal sealed class FindItem
        {
            public string Id;
            public string Label;
            public string Typed;
            public string Tip;
            public string Icon;
            public string[] Al;
            public string PLabel;
            public string PRest;
        }

        /// <summary>
        /// Builds its child from the factory on the first attach to the visual tree, and only while
        /// Child is still null, so later attaches reuse the same content. If the factory throws, a
        /// "…" text takes its place, and because Child is then no longer null the factory is not
        /// called again.
        /// </summary>
        private sealed class LazyTip : Decorator
        {
            private readonly Func<Control> make;
            public LazyTip(Func<Control> m) { make = m; }
            protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
            {
                if (Child == null)
                {
                    try { Child = make(); }
                    catch { Child = new TextBlock { Text = "…" }; }
                }
                base.OnAttachedToVisualTree(e);
            }
        }

        /// <summary>
        /// Views is read-only and only its contents change; each entry maps an object key to an
        /// array of doubles.
        /// </summary>
        public sealed class DocTab
        {
            public string Name = "";
            public string Path = "";
            public CadDocument Doc;
            public CadEditor Ed;
            public double Cx, Cy, K;
            public readonly Dictionary<object, double[]> Views = new Dictionary<object, double[]>();
            public readonly List<string> History = new List<string>();
            public string LastNote = "";
            public bool HasView;
            public Layout Layout;
            public Vp ActiveVp;
            public Tuple<Layout, Vp, double[]> VpMax;
            public string Plan;
            public string PlanRaw;
            public bool PlanCeil;
        }

        public sealed class CatCmd
        {
            public string Menu;
            public string Group;
            public string Code;
            public string Name;
            public string Typed;
            public string Icon;
            public string Desc;
        }

        public sealed class UiInfo
        {
            public string Id;
            public string Label;
            public string En;
            public string Typed;
            public string Icon;
            public string Tip;
            public bool Editor;
            public bool Check;
        }

        private sealed class AidDef
        {
            public string Key;
            public string Text;
            public string Tip;
            public string Icon;
            public Func<bool> Get;
            public Action<bool> Set;
            public Btn Btn;
            public Image Img;
        }

        private sealed class UxTask
        {
            public string Title;
            public string Goal;
            public Func<bool> Done;
            public string Result;
            public double Sec;
            public int FindOpens;
            public int Help;
            public int Tabs;
            public int Cancels;
            public int Unknown;
            public int Undo;
            public readonly List<string> Queries = new List<string>();
            public readonly List<string> Cmds = new List<string>();
        }

        /// <summary>
        /// A single shared Instance is exposed; its methods are small per-item tests and selectors
        /// that callers can pass as delegates.
        /// </summary>
        [Serializable]
        private sealed class Fns
        {
            public static readonly Fns Instance = new Fns();

            public Fns()
            {
            }

            internal bool NotTum(TorvoLia.PgLevel l)
            {
                return !l.Tum;
            }

            internal bool IsTum(TorvoLia.PgLevel l)
            {
                return l.Tum;
            }

            /// <summary>
            /// Reads the node's text as hexadecimal using the AiCI culture, so "1A" gives 26. A
            /// null node, text that does not parse, or a "0x" prefix (which HexNumber does not
            /// allow) all give 0.
            /// </summary>
            internal ulong ParseHandle(ParseNode h)
            {
                ulong id;
                if (!ulong.TryParse(h?.ToString(), NumberStyles.HexNumber, AiCI, out id)) return 0UL;
                return id;
            }

            /// <summary>
            /// Rows are numbered from 1. Rows whose scope is "du_an" also get the file name of
            /// their path appended; a missing path yields an empty name. An empty store returns a
            /// fixed message instead.
            /// </summary>
            internal string MemoryList()
            {
                List<JsonObject> rows = AiMem();
                if (rows.Count == 0) return "Chưa nhớ quy ước nào.";
                return string.Join("\n", rows.Select((x, i) => (i + 1) + ". [" + (string)x["scope"]
                    + "] " + (string)x["text"] + ((string)x["scope"] == "du_an" ? " — " + PathIO.GetFileName((string)x["path"] ?? "") : "")));
            }

            /// <summary>
            /// Produces one line per stored macro, with its name, kind and description; an empty
            /// store returns a fixed message.
            /// </summary>
            internal string MacroList()
            {
                List<JsonObject> rows = AiMacros();
                if (rows.Count == 0) return "Chưa có nút nào.";
                return string.Join("\n", rows.Select(x => "▶ " + (string)x["name"] + " (" + (string)x["kind"] + "): " + (string)x["desc"]));
            }

            internal ulong EntityHandle(Entity e)
            {
                return e.Handle;
            }

            internal ulong EntityHandleAlt(Entity e)
            {
                return e.Handle;
            }

            /// <summary>
            /// Offers a copy effect only when DropFiles finds at least one file in the drag;
            /// otherwise the drop is refused. Either way the event is marked handled.
            /// </summary>
            internal void OnDragOver(object s, DragEventArgs e)
            {
                e.DragEffects = DropFiles(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            }

            /// <summary>
            /// The match ignores case but not surrounding spaces, so " screen" fails; a null
            /// argument throws.
            /// </summary>
            internal bool IsScreen(string q)
            {
                return q.ToLowerInvariant() == "screen";
            }

            internal bool NotScreen(string q)
            {
                return q.ToLowerInvariant() != "screen";
            }

            internal string TrimText(string q)
            {
                return q.Trim();
            }

            /// <summary>
            /// Rounds to at most one decimal using StudioCi and drops a trailing zero, so 5.0 gives
            /// "5" and 2.04 gives "2".
            /// </summary>
            internal string FormatOne(double q)
            {
                return q.ToString("0.#", StudioCi);
            }

            /// <summary>
            /// Joining type and name with a colon gives items that share a name but differ in type
            /// separate keys.
            /// </summary>
            internal string MongKey(TorvoLia.Mong i)
            {
                return i.Type + ":" + i.Name;
            }

            internal bool HasStair(TorvoLia.PgStair s)
            {
                return s != null;
            }

            /// <summary>
            /// True for any of the four listed Kind codes, or whenever Air is set, whatever the
            /// kind.
            /// </summary>
            internal bool IsOpenCell(TorvoLia.PgCell c)
            {
                return c.Kind == "TM" || c.Kind == "THANG" || c.Kind == "THONG" || c.Kind == "GT" || c.Air;
            }

            /// <summary>
            /// A wall counts only when Ext is set and Low is not.
            /// </summary>
            internal bool IsOuterWall(TorvoLia.PgWall w)
            {
                return w.Ext && !w.Low;
            }

            internal double WallX0(TorvoLia.PgWall w)
            {
                return w.X0;
            }

            internal double WallY0(TorvoLia.PgWall w)
            {
                return w.Y0;
            }

            internal double WallX1(TorvoLia.PgWall w)
            {
                return w.X1;
            }

            internal double WallY1(TorvoLia.PgWall w)
            {
                return w.Y1;
            }

            /// <summary>
            /// Null becomes an empty string instead of throwing.
            /// </summary>
            internal string TextOf(object q)
            {
                return q == null ? "" : q.ToString();
            }

            /// <summary>
            /// Requires visibility and enabled state through all ancestors, plus a box that is not
            /// read-only.
            /// </summary>
            internal bool IsEditable(TextBox q)
            {
                return q.IsEffectivelyVisible && q.IsEffectivelyEnabled && !q.IsReadOnly;
            }
        }

        /// <summary>
        /// act, spec and owner must be set before Apply runs.
        /// </summary>
        private sealed class MbtdLoadScope
        {
            public string act;
            public Dictionary<string, object> spec;
            public MainWindow owner;

            public MbtdLoadScope() { }

            /// <summary>
            /// Builds a layout from spec and collects warnings in wr for the report. A build
            /// exception returns a "!"-prefixed message instead of JSON. The result counts as ok
            /// only when "ok" holds a boolean true.
            /// </summary>
            internal string Apply()
            {
                List<string> wr = new List<string>();
                TorvoLia.PgFree r;
                try { r = TorvoLia.AiMbtdLayout.BuildPublic(spec, wr); }
                catch (Exception ex) { return "!Bố trí lỗi: " + ex.Message; }
                Dictionary<string, object> o = TorvoLia.AiMbtdLayout.ReportPublic(r, wr, spec);
                bool ok = o.ContainsKey("ok") && o["ok"] is bool && (bool)o["ok"];
                if (act == "load" && ok)
                {
                    // Opt is a clone of the layout's options, and EditOpt0 is a second clone kept
                    // as a baseline, so later edits to Opt leave both the layout and the baseline
                    // unchanged. All state is assigned before Fire so listeners see a complete
                    // edit state. The lot is cleared and OptGen is bumped.
                    TorvoLia.PlanState.Opt = r.O.Clone();
                    TorvoLia.PlanState.Edit = r;
                    TorvoLia.PlanState.EditPlan = TorvoLia.PlanGen.FreeBuild(r);
                    TorvoLia.PlanState.Editing = true;
                    TorvoLia.PlanState.EditSig = TorvoLia.PlanState.Sig(TorvoLia.PlanState.Opt);
                    TorvoLia.PlanState.EditOpt0 = TorvoLia.PlanState.Opt.Clone();
                    TorvoLia.PlanState.LotPoly = null;
                    TorvoLia.PlanState.HasLot = false;
                    TorvoLia.PlanState.OptGen++;
                    TorvoLia.PlanState.Fire();
                    // The drag-and-drop pane opens unless NoClosePrompt is set without
                    // AiOpenEditInTest. A failure to open is only recorded in "note"; the loaded
                    // state stays in place.
                    try { if (!owner.NoClosePrompt || AiOpenEditInTest) owner.TestMbtdEditOpen(2); }
                    catch (Exception ex) { o["note"] = "Đã nạp nhưng không mở được khung kéo thả: " + ex.Message; }
                    o["loaded"] = "Đã nạp vào khung kéo thả MBTD (mở cho người dùng xem). Xem: lorlefen_mbtd action=preview; vẽ vào bản vẽ: lorlefen_mbtd action=draw x, y.";
                }
                // The report is serialized whether or not anything was loaded.
                return TorvoLia.AiJson.Write(o);
            }
        }

        /// <summary>
        /// Uses i to choose a generated plan and reads act from outer.
        /// </summary>
        private sealed class MbtdLayoutScope
        {
            public int i;
            public MbtdLoadScope outer;

            public MbtdLayoutScope() { }

            internal string Describe()
            {
                // Options are loaded lazily the first time they are needed.
                if (TorvoLia.PlanState.Opt == null) TorvoLia.PlanState.Load();
                TorvoLia.PgFree r;
                // "current" returns only the layout being edited and never generates one.
                if (outer.act == "current")
                {
                    r = TorvoLia.PlanState.Editing ? TorvoLia.PlanState.Edit : null;
                    if (r == null) return "!Khung kéo thả chưa có bố trí — dùng action=load trước (hoặc propose).";
                }
                else
                {
                    // Generates plans once if none exist and checks again, so an empty result
                    // after regeneration returns the "!" message with PlanState.Why.
                    if (TorvoLia.PlanState.Plans.Count == 0) TorvoLia.PlanState.RegenerateNow();
                    if (TorvoLia.PlanState.Plans.Count == 0) return "!Chưa có phương án máy — lorlefen_mbtd action=set (lô + công năng) trước. " + TorvoLia.PlanState.Why;
                    // An in-range i picks that plan; otherwise Proposal is used, falling back to
                    // the first plan. For example, i = -1 with three plans and no Proposal gives
                    // Plans[0].
                    TorvoLia.PgPlan pp = i >= 0 && i < TorvoLia.PlanState.Plans.Count ? TorvoLia.PlanState.Plans[i] : TorvoLia.PlanState.Proposal ?? TorvoLia.PlanState.Plans[0];
                    r = TorvoLia.PlanGen.FreeFrom(pp, TorvoLia.PlanState.Opt);
                }
                // Uses the layout's own options when present, otherwise PlanState.Opt.
                return TorvoLia.AiJson.Write(TorvoLia.AiMbtdLayout.LayoutPublic(r, r.O ?? TorvoLia.PlanState.Opt));
            }
        }

        private sealed class StudioScope
        {
            public MainWindow owner;
            public double x;
            public double y;
            public string arg;

            public StudioScope() { }

            internal void DrawMbtd()
            {
                string w = owner.TestMbtdDraw();
                // The status line is updated only when drawing returns a non-empty message.
                if (!string.IsNullOrEmpty(w)) owner.StudioSay("MBTD: " + w);
            }

            internal void PressKey()
            {
                owner.StudioKey(Key.Escape);
            }

            internal void SendArg()
            {
                owner.Send(arg);
            }

            /// <summary>
            /// Sends a press and then a release at the same stored pointer position, which makes a
            /// complete click.
            /// </summary>
            internal void Click()
            {
                owner.Ctl.OnLeftDown(owner.studioMx, owner.studioMy, false);
                owner.Ctl.OnLeftUp(owner.studioMx, owner.studioMy, false);
            }

            internal void RightClick()
            {
                owner.Ctl.OnRight();
            }
        }

        /// <summary>
        /// done holds the eased progress already applied and starts at 0.
        /// </summary>
        private sealed class OrbitScope
        {
            public View3DPane pane;
            public double done;
            public StudioScope outer;

            public OrbitScope() { }

            /// <summary>
            /// Each step rotates by the change in eased progress times the total offsets in outer.
            /// Eased values 0.2 then 0.5 with x = 90 turn 18 and then 27, so the total equals the
            /// last eased value times x (45) whatever the step sizes.
            /// </summary>
            internal void Step(double q)
            {
                double eased = StudioEase(q);
                pane.Cam.Orbit((eased - done) * outer.x, (eased - done) * outer.y);
                done = eased;
                // Requests a redraw so each step shows at once.
                pane.Invalidate();
            }
        }
    }
}
