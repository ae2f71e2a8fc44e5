/*
 * Gives architectural elements in a drawing stable IDs of the form storey code, kind and number,
 * and keeps a registry of wall-segment IDs. Contexts finds plan frames from tagged titles and
 * project storeys, and measures each frame's origin from its axis lines. Collect classifies the
 * tagged entities and gives each one a position signature relative to the smallest frame that
 * contains it. Assign keeps the existing IDs that still fit, numbers the rest after the highest
 * number already used, writes the IDs as extended data and redraws the labels. Pieces does the
 * same kind of numbering for wall segments, but stores the IDs in a key/value XRecord instead of
 * on entities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio
{
    // Gán mã định danh cho từng cấu kiện: "GIAI-KIEU-SO". Giai = mã tầng, lấy từ tên
    // mặt bằng.
    public static class KtIds
    {
        /// <summary>
        /// Extended-data application name that holds an element's ID and its position signature;
        /// Collect and Find read it, and Assign writes it.
        /// </summary>
        public const string App = "VNM_ID";
        /// <summary>
        /// Label MTexts carry this application name, with the element's hex handle as the value, so
        /// that ClearLabels can find them again.
        /// </summary>
        public const string LabApp = "VNM_IDLAB";
        /// <summary>
        /// Name of the root-dictionary XRecord that stores the wall-segment registry as alternating
        /// key and value strings.
        /// </summary>
        public const string RegKey = "VNM_IDREG";
        public const string Layer = "DALMERIX-ID";
        /// <summary>
        /// Cell size, in drawing units, for position signatures: offsets from the frame origin are
        /// divided by it and rounded, so small moves of an element keep the same signature.
        /// </summary>
        private const double Grid = 50;

        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Display names for the kind codes that Collect and Pieces assign; block-based items use
        /// kinds derived from item names, and those are not listed here.
        /// </summary>
        public static readonly Dictionary<string, string> KindName = new Dictionary<string, string>
        {
            {"CD", "Cửa đi"}, {"CS", "Cửa sổ"}, {"PH", "Phòng"},
            {"LS", "Vùng lát sàn"}, {"TR", "Trần"}, {"TN", "Biên trát / sơn ngoài"},
            {"CK", "Cột (kiến trúc)"}, {"TG", "Đoạn tường"},
        };

        public static string Plain(string s) { return TorvoLia.Ids.Plain(s); }

        // Mã tầng từ tên mặt bằng.
        public static string StoreyCode(string title)
        {
            // Every character other than A–Z and 0–9 becomes one space and the text is padded with
            // spaces, so the checks below match whole words only. Tests run in a fixed order:
            // "TANG 3" gives "T3", "HAM 2" gives "H2", a bare "HAM" gives "H", "T12" gives "T12",
            // and an unmatched title gives "".
            string t = " " + Regex.Replace(Plain(title), "[^A-Z0-9]+", " ").Trim() + " ";
            if (t.Contains(" MONG ")) return "MONG";
            Match h = Regex.Match(t, @" HAM (\d*) ?");
            if (h.Success) return "H" + h.Groups[1].Value;
            if (t.Contains(" TRET ")) return "TR";
            if (t.Contains(" LUNG ")) return "L";
            if (t.Contains(" MAI ")) return "MAI";
            Match m = Regex.Match(t, @" TANG ([A-Z0-9]+) ");
            if (m.Success) return "T" + m.Groups[1].Value;
            m = Regex.Match(t, @" T(\d+) ");
            if (m.Success) return "T" + m.Groups[1].Value;
            return "";
        }

        /// <summary>
        /// Returns the plain text of an MText or of a single-line text, or "" for any other entity.
        /// </summary>
        private static string TextOf(Entity e)
        {
            MText mt = e as MText;
            if (mt != null) return CadScene.MTextPlain(mt) ?? "";
            TextEntity te = e as TextEntity;
            if (te != null) return te.Value ?? "";
            return "";
        }

        /// <summary>
        /// Gives the reference point used to place and sort an element: the insertion point for
        /// text and block inserts, otherwise the centre of its bounding box.
        /// </summary>
        private static XYZ InsOf(Entity e)
        {
            MText mt = e as MText;
            if (mt != null) return mt.InsertPoint;
            TextEntity te = e as TextEntity;
            if (te != null) return te.InsertPoint;
            Insert ins = e as Insert;
            if (ins != null) return ins.InsertPoint;
            // Entities with no box from KtKl.EntBox fall back to the origin, so all of them land
            // in the same spot.
            double[] b = KtKl.EntBox(e);
            return b == null ? XYZ.Zero : new XYZ((b[0] + b[2]) / 2.0, (b[1] + b[3]) / 2.0, 0);
        }

        /// <summary>
        /// A rectangular plan frame with a storey code; Ox and Oy are the origin that signatures
        /// are measured from, and Index identifies the frame within one Contexts result.
        /// </summary>
        public class Ctx
        {
            public string Name = "", Code = "";
            public double X0, Y0, X1, Y1, Ox, Oy;
            public int Index;
            public double Area { get { return (X1 - X0) * (Y1 - Y0); } }
            /// <summary>
            /// Uses a tolerance of one drawing unit on each side, so points lying on the frame edge
            /// still count as inside.
            /// </summary>
            public bool Has(double x, double y) { return x >= X0 - 1 && x <= X1 + 1 && y >= Y0 - 1 && y <= Y1 + 1; }
        }

        /// <summary>
        /// Builds frames from title texts that carry four VNM_BANVE numbers, which are box offsets
        /// from the text's insertion point. Project storeys with a region are appended after them.
        /// </summary>
        public static List<Ctx> Contexts(ACadSharp.CadDocument doc, Project prj)
        {
            List<Ctx> cs = new List<Ctx>();
            List<double[]> seV = new List<double[]>(), seH = new List<double[]>();
            // Walking in handle order keeps frame indexes the same between runs, and CtxKey
            // depends on that.
            foreach (Entity e in doc.Entities.OrderBy(x => x.Handle))
            {
                Line ln = e as Line;
                if (ln != null)
                {
                    if (ln.Layer != null && ln.Layer.Name.ToUpperInvariant().IndexOf("TRUC", StringComparison.Ordinal) >= 0)
                    {
                        double dx = Math.Abs(ln.EndPoint.X - ln.StartPoint.X), dy = Math.Abs(ln.EndPoint.Y - ln.StartPoint.Y);
                        double[] m = { (ln.StartPoint.X + ln.EndPoint.X) / 2.0, (ln.StartPoint.Y + ln.EndPoint.Y) / 2.0 };
                        // Only near-axis-aligned lines on layers containing "TRUC" count, and only
                        // their midpoints are kept; a line shorter than one unit in both
                        // directions is ignored.
                        if (dx < 1 && dy > 1) seV.Add(m); else if (dy < 1 && dx > 1) seH.Add(m);
                    }
                    continue;
                }
                MText mt = e as MText;
                // Accepts MText or single-line text, but excludes attributes, which also derive
                // from the text entity type.
                if (mt == null && !(e is TextEntity && !(e is AttributeBase))) continue;
                List<double> kb = Kx.Values(e, "VNM_BANVE").OfType<double>().ToList();
                if (kb.Count != 4) continue;
                XYZ ins = InsOf(e);
                string nm = Regex.Replace(TextOf(e), @"\s+", " ").Trim();
                cs.Add(new Ctx { Name = nm, Code = StoreyCode(nm),
                    X0 = ins.X + kb[0], Y0 = ins.Y + kb[1], X1 = ins.X + kb[2], Y1 = ins.Y + kb[3] });
            }
            // A frame's origin is the leftmost vertical axis and the lowest horizontal axis whose
            // midpoints lie inside it, falling back to the frame's lower-left corner. This makes
            // signatures independent of where the frame sits in the drawing.
            foreach (Ctx c in cs)
            {
                var v = seV.Where(m => c.Has(m[0], m[1])).ToList();
                var h = seH.Where(m => c.Has(m[0], m[1])).ToList();
                c.Ox = v.Count > 0 ? v.Min(m => m[0]) : c.X0;
                c.Oy = h.Count > 0 ? h.Min(m => m[1]) : c.Y0;
            }
            // Storey frames keep their own stored origin and are not matched against axis lines.
            if (prj != null)
                foreach (Storey t in Storeys.Get(prj).Where(t => t.HasRegion))
                    cs.Add(new Ctx { Name = t.Name, Code = StoreyCode(t.Name),
                        X0 = t.X0, Y0 = t.Y0, X1 = t.X1, Y1 = t.Y1, Ox = t.Ox, Oy = t.Oy });
            // Indexes are assigned after the storey frames are appended, so every frame gets a
            // distinct index.
            for (int i = 0; i < cs.Count; i++) cs[i].Index = i;
            return cs;
        }

        /// <summary>
        /// When frames are nested, the smallest one containing the point wins; the result is null
        /// when no frame contains it.
        /// </summary>
        public static Ctx At(List<Ctx> cs, double x, double y)
        {
            Ctx best = null;
            foreach (Ctx c in cs)
                if (c.Has(x, y) && (best == null || c.Area < best.Area)) best = c;
            return best;
        }

        /// <summary>
        /// Example: kind "CD", x = 1234, ox = 1000 gives 234 / 50 = 4.68, which rounds to 5.
        /// Math.Round rounds halves to even, so 2.5 cells becomes 2.
        /// </summary>
        private static string SigOf(string kind, Ctx c, double x, double y, string extra = "")
        {
            double ox = c != null ? c.Ox : 0, oy = c != null ? c.Oy : 0;
            return kind + "|" + Math.Round((x - ox) / Grid).ToString(CI) + "|"
                        + Math.Round((y - oy) / Grid).ToString(CI) + extra;
        }

        /// <summary>
        /// "-" stands for elements outside any frame, so they all share one ownership scope.
        /// </summary>
        private static string CtxKey(Ctx c) { return c == null ? "-" : c.Index.ToString(CI); }

        /// <summary>
        /// Uses the definition that DynBlock.Definition resolves when there is one; otherwise it
        /// uses the insert's own block name, or "" when there is no block.
        /// </summary>
        private static string BlockNameOf(Insert br)
        {
            BlockRecord def = DynBlock.Definition(br);
            return def != null ? def.Name : (br.Block != null ? br.Block.Name : "");
        }

        /// <summary>
        /// Only inserts, MText, hatches, light polylines, full circles and regions are examined,
        /// and each is given at most one kind by the first branch below that matches.
        /// </summary>
        public static List<El> Collect(ACadSharp.CadDocument doc, Project prj, List<Ctx> cs)
        {
            List<El> els = new List<El>();
            BlockMap map = new BlockMap(prj);
            // Handles of boundaries that some room label points to; such boundaries are skipped as
            // rooms so that a labelled room is counted only once.
            HashSet<ulong> labelled = new HashSet<ulong>(doc.Entities.OfType<MText>()
                .Select(t => Kx.Handle(t, "KT_ROOM")).Where(hd => hd != 0));
            foreach (Entity e in doc.Entities.OrderBy(x => x.Handle))
            {
                if (!(e is Insert || e is MText || e is Hatch || e is LwPolyline
                      || (e is Circle && !(e is Arc)) || e is Region)) continue;
                string lay = e.Layer != null ? e.Layer.Name.ToUpperInvariant() : "";
                string kind = null, item = "", info = "";
                bool kc = false;
                Insert br = e as Insert;
                Hatch ht = e as Hatch;
                LwPolyline pl = e as LwPolyline;
                if (br != null)
                {
                    if (Kx.Has(e, "KT_OPENING"))
                    {
                        // Openings on layer KT-CUA-SO are windows; every other opening is a door.
                        kind = lay == "KT-CUA-SO" ? "CS" : "CD";
                        info = BlockNameOf(br);
                    }
                    else
                    {
                        // Block inserts that are not openings only count when BlockMap maps them
                        // to a project item; these use the two-digit "-NN" number format.
                        Mong m = map.Of(BlockNameOf(br));
                        if (m != null)
                        {
                            kind = Acad.SafeName(m.Name);
                            item = m.Name;
                            kc = true;
                            string lbl;
                            info = (Defs.Label.TryGetValue(m.Type, out lbl) ? lbl + " " : "") + m.Name;
                        }
                    }
                }
                else if (e is MText)
                {
                    if (Kx.Has(e, "KT_ROOM"))
                    {
                        kind = "PH";
                        info = Regex.Replace(TextOf(e), @"\s+", " ").Trim();
                    }
                    else if (Kx.Has(e, "KT_CEIL"))
                    {
                        kind = "TR";
                        info = Regex.Replace(TextOf(e), @"\s+", " ").Trim();
                    }
                }
                else if (ht != null)
                {
                    if (Kx.Has(e, "KT_FLOOR"))
                    {
                        kind = "LS";
                        info = ht.Pattern != null ? ht.Pattern.Name : "";
                    }
                }
                else if ((pl != null || e is Region) && Kx.Has(e, "KT_ROOMFIN") && !labelled.Contains(e.Handle))
                {
                    // Only unlabelled boundaries land here. A labelled closed polyline falls
                    // through to the next branch and can still become exterior finish or a column.
                    kind = "PH";
                    info = "biên phòng chưa có nhãn";
                }
                else if (pl != null)
                {
                    if (Kx.Has(e, "KT_EXTFIN")) kind = "TN";
                    else if (lay == "KT-COT" && pl.IsClosed) kind = "CK";
                }
                else if (e is Circle && lay == "KT-COT") kind = "CK";

                if (kind == null) continue;
                XYZ p = InsOf(e);
                Ctx c = At(cs, p.X, p.Y);
                // The ID already stored on the entity, or "" when it has none; Assign decides
                // whether to keep it.
                string cur = Kx.Values(e, App).OfType<string>().FirstOrDefault() ?? "";
                els.Add(new El { E = e, H = e.Handle, Kind = kind, Item = item, Kc = kc, Info = info,
                    X = p.X, Y = p.Y, C = c, Code = c != null ? c.Code : "", Cur = cur,
                    Sig = SigOf(kind, c, p.X, p.Y) });
            }
            return els;
        }

        /// <summary>
        /// One collected element: its entity and handle, kind, frame, storey code, current and
        /// proposed ID, position signature and reference point.
        /// </summary>
        public class El
        {
            public Entity E;
            public ulong H;
            public string Kind = "", Item = "", Cur = "", Sig = "", Code = "", Info = "";
            public Ctx C;
            public double X, Y;
            public bool Kc;
            public string NewId;
        }

        /// <summary>
        /// Maps block names to project items, first by exact name and then by name prefix.
        /// </summary>
        private sealed class BlockMap
        {
            readonly Dictionary<string, Mong> exact = new Dictionary<string, Mong>();
            readonly List<KeyValuePair<string, Mong>> pre = new List<KeyValuePair<string, Mong>>();
            public BlockMap(Project prj)
            {
                if (prj == null) return;
                foreach (Mong m in prj.Items)
                {
                    string b = Acad.BlockName(m).ToUpperInvariant();
                    // Exact names cover every item that is not linear, not a beam and not of type
                    // "cocbt"; a later item with the same block name replaces an earlier one.
                    if (!Defs.IsLinear(m.Type) && !Defs.IsBeam(m.Type) && m.Type != "cocbt") exact[b] = m;
                    if (Defs.IsBeam(m.Type)) pre.Add(new KeyValuePair<string, Mong>(b + "_S", m));
                    if (Defs.IsPanel(m.Type)) pre.Add(new KeyValuePair<string, Mong>(b + "_P", m));
                    if (Defs.IsLinear(m.Type)) pre.Add(new KeyValuePair<string, Mong>(b + "_L", m));
                }
                // Longest prefixes come first, so the most specific prefix matches before a
                // shorter one that it extends.
                pre.Sort((a, b2) => b2.Key.Length.CompareTo(a.Key.Length));
            }

            public Mong Of(string blk)
            {
                blk = blk.ToUpperInvariant();
                // Names starting with "VNM_" are treated as "DALMERIX_" names, so both prefixes
                // map to the same item.
                if (blk.StartsWith("VNM_")) blk = "DALMERIX_" + blk.Substring(4);
                // Names without the DALMERIX_ prefix, after the VNM_ rewrite above, never map to
                // an item.
                if (!blk.StartsWith("DALMERIX_")) return null;
                Mong m;
                if (exact.TryGetValue(blk, out m)) return m;
                foreach (var kv in pre) if (blk.StartsWith(kv.Key)) return kv.Value;
                return null;
            }
        }

        /// <summary>
        /// Block items get "-NN" and other kinds get three digits with no dash. For example
        /// ("T2","CD",false,7) gives "T2-CD007" and ("","CS",false,12) gives "CS012".
        /// </summary>
        private static string Fmt(string code, string kind, bool kc, int n)
        {
            return (code != "" ? code + "-" : "") + kind + (kc ? "-" + n.ToString("00", CI) : n.ToString("000", CI));
        }

        /// <summary>
        /// Returns the trailing digits of an ID as a number, or 0 when there are none or they do
        /// not fit in an int.
        /// </summary>
        private static int NumOf(string id)
        {
            Match m = Regex.Match(id ?? "", @"(\d+)$");
            int v;
            return m.Success && int.TryParse(m.Groups[1].Value, out v) ? v : 0;
        }

        /// <summary>
        /// Returns the storey-code part of an ID if it fits the kind's format: "T2-CD007" gives
        /// "T2", "CD007" gives "", and a mismatch gives null. Assign compares the result with the
        /// element's current code.
        /// </summary>
        private static string CodeOfId(string id, string kind, bool kc)
        {
            string tail = kc ? "-?" + Regex.Escape(kind) + "-\\d+$" : Regex.Escape(kind) + "\\d+$";
            Match m = Regex.Match(id ?? "", "^(?:(.+)-)?" + tail);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Returns the number of collected elements and the number of IDs written. Locked entities
        /// are never rewritten.
        /// </summary>
        public static int[] Assign(CadEditor ed, bool labels, double h)
        {
            ACadSharp.CadDocument doc = ed.Doc;
            Project prj = KcCad.Load(doc, null);
            List<Ctx> cs = Contexts(doc, prj);
            List<El> els = Collect(doc, prj, cs);

            Dictionary<string, string> used = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> byPos = new Dictionary<string, string>();
            HashSet<string> claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // In handle order, an existing ID survives only if its storey code still matches and
            // the same frame has not already claimed it. If the ID is already used elsewhere, the
            // signature must also match, so copies within one frame lose their ID.
            foreach (El x in els.OrderBy(x => x.H))
            {
                if (x.Cur == "") continue;
                string prefix = CodeOfId(x.Cur, x.Kind, x.Kc);
                string owner = CtxKey(x.C) + "|" + x.Cur;
                string s;
                if (prefix != null && prefix == x.Code && !claimed.Contains(owner)
                    && (!used.TryGetValue(x.Cur, out s) || s == x.Sig))
                {
                    claimed.Add(owner);
                    used[x.Cur] = x.Sig;
                    byPos[x.Code + "|" + x.Sig] = x.Cur;
                    continue;
                }
                // Rejected IDs are cleared so the element gets renumbered below.
                x.Cur = "";
            }

            // Tracks the highest kept number for each storey and kind; for example, keeping
            // T2-CD001 and T2-CD004 makes the next new T2 door T2-CD005.
            Dictionary<string, int> maxNo = new Dictionary<string, int>();
            foreach (string id in used.Keys)
            {
                El x = els.First(q => q.Cur == id);
                string kk = x.Code + "|" + x.Kind;
                int nnn = NumOf(id), seen;
                if (!maxNo.TryGetValue(kk, out seen) || nnn > seen) maxNo[kk] = nnn;
            }

            // New IDs go by storey, then kind, then rows 500 units tall from top to bottom, then
            // left to right. Y offsets of 1200 and 1400 round to rows 2 and 3, so the element at
            // 1400 comes first.
            foreach (El x in els.Where(x => x.Cur == "")
                .OrderBy(x => x.Code, StringComparer.Ordinal)
                .ThenBy(x => x.Kind, StringComparer.Ordinal)
                .ThenByDescending(x => Math.Round((x.Y - (x.C != null ? x.C.Oy : 0)) / 500))
                .ThenBy(x => x.X - (x.C != null ? x.C.Ox : 0)))
            {
                string okey = x.Code + "|" + x.Sig, prev;
                // An element at the same storey and signature as one already numbered in another
                // frame reuses that ID. A fresh number is taken only when there is no such ID, or
                // when this frame already owns it.
                if (!byPos.TryGetValue(okey, out prev) || claimed.Contains(CtxKey(x.C) + "|" + prev))
                {
                    string k = x.Code + "|" + x.Kind;
                    int c; maxNo.TryGetValue(k, out c);
                    maxNo[k] = c + 1;
                    prev = Fmt(x.Code, x.Kind, x.Kc, c + 1);
                    byPos[okey] = prev;
                }
                claimed.Add(CtxKey(x.C) + "|" + prev);
                x.NewId = prev;
            }

            int n = 0;
            ed.Begin("Gán ID cấu kiện");
            try
            {
                // Locked entities keep their old data and are excluded from the written count.
                List<El> todo = els.Where(x => x.NewId != null && !KtQty.Locked(x.E)).ToList();
                if (todo.Count > 0)
                    ed.EditProps(todo.Select(x => x.E).ToList(),
                        ent => { El x = todo.First(t => t.E == ent); Kx.Set(ent, App, x.NewId, x.Sig); },
                        "ID cấu kiện");
                // Cur is updated so that the labels below show the IDs just written.
                foreach (El x in todo) { x.Cur = x.NewId; n++; }

                // Old labels are always removed, so turning labels off clears them on the next
                // run.
                ClearLabels(ed);
                if (labels) DrawLabels(ed, els.Where(x => x.Cur != ""), h);
            }
            finally { ed.End(); }
            return new[] { els.Count, n };
        }

        /// <summary>
        /// Deletes only unlocked MText on the ID layer that carries the label application name, and
        /// returns how many were deleted.
        /// </summary>
        public static int ClearLabels(CadEditor ed)
        {
            List<Entity> olds = ed.Doc.Entities.OfType<MText>()
                .Where(e => e.Layer != null && string.Equals(e.Layer.Name, Layer, StringComparison.OrdinalIgnoreCase)
                         && Kx.Has(e, LabApp) && !KtQty.Locked(e))
                .Cast<Entity>().ToList();
            if (olds.Count > 0) ed.Delete(olds);
            return olds.Count;
        }

        private static void DrawLabels(CadEditor ed, IEnumerable<El> els, double h)
        {
            ACadSharp.CadDocument doc = ed.Doc;
            Layer lay;
            // Creates the label layer (colour index 30, not plotted) inside an undoable step if
            // the document lacks it; the step re-checks so it never adds the layer twice.
            if (!doc.Layers.TryGetValue(Layer, out lay))
            {
                lay = new Layer(Layer) { Color = new ACadSharp.Color(30), PlotFlag = false };
                Layer added = lay;
                ed.RunFn("Lớp DALMERIX-ID",
                    () => { if (!doc.Layers.Contains(Layer)) doc.Layers.Add(added); },
                    () => { }, null);
            }
            List<Entity> born = new List<Entity>();
            foreach (El x in els)
            {
                MText mt = new MText
                {
                    Value = x.Cur,
                    Height = h,
                    InsertPoint = new XYZ(x.X + h * 0.4, x.Y + h * 0.4, 0),
                    AttachmentPoint = ACadSharp.Entities.AttachmentPointType.BottomLeft,
                    Layer = lay,
                    LineSpacingStyle = ACadSharp.Entities.LineSpacingStyleType.AtLeast,
                    LineSpacing = 1.0,
                };
                // The label stores its element's handle in hexadecimal.
                Kx.Set(mt, LabApp, x.H.ToString("X"));
                born.Add(mt);
            }
            if (born.Count > 0) ed.AddEntities(born, "Nhãn ID");
        }

        public static bool LabelsOn(ACadSharp.CadDocument doc)
        {
            string v;
            // Labels are on unless the project setting "idLab" is exactly "0".
            return !KcCad.Load(doc, null).S.TryGetValue("idLab", out v) || v != "0"; // mặt định BẬT
        }

        public static void SetLabelsOn(CadEditor ed, bool on)
        {
            Project prj = KcCad.Load(ed.Doc, null);
            prj.S["idLab"] = on ? "1" : "0";
            KcCad.Save(ed, prj);
        }

        public static double LabelHeight(ACadSharp.CadDocument doc)
        {
            // Label height is 1.8 times the dimension scale, and scales below 1 are treated as
            // 100: a scale of 50 gives 90, and a scale of 0 gives 180.
            double f = doc.Header.DimensionScaleFactor;
            return 1.8 * (f < 1 ? 100 : f);
        }

        public static Dictionary<string, string> ReadReg(ACadSharp.CadDocument doc)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            ACadSharp.Objects.XRecord xr;
            if (!doc.RootDictionary.TryGetEntry<ACadSharp.Objects.XRecord>(RegKey, out xr)) return d;
            List<string> v = xr.Entries.Select(en => Convert.ToString(en.Value, CI) ?? "").ToList();
            // Entries are read as key/value pairs: an odd trailing entry is dropped, and a
            // repeated key keeps its last value.
            for (int i = 0; i + 1 < v.Count; i += 2) d[v[i]] = v[i + 1];
            return d;
        }

        private static void WriteReg(CadEditor ed, Dictionary<string, string> reg)
        {
            ACadSharp.CadDocument doc = ed.Doc;
            Dictionary<string, string> old = ReadReg(doc);
            // Rewrites the whole XRecord each time, creating it if it is missing; each key and
            // each value is stored as a separate group-code-1 entry.
            Action<Dictionary<string, string>> write = r =>
            {
                ACadSharp.Objects.XRecord xr;
                if (!doc.RootDictionary.TryGetEntry<ACadSharp.Objects.XRecord>(RegKey, out xr))
                {
                    xr = new ACadSharp.Objects.XRecord(RegKey);
                    doc.RootDictionary.Add(xr);
                }
                xr.Clear();
                foreach (var kv in r) { xr.CreateEntry(1, kv.Key); xr.CreateEntry(1, kv.Value); }
            };
            // Redo writes a copy and undo writes the registry read beforehand, so later changes to
            // the caller's dictionary do not affect either one.
            Dictionary<string, string> nw = new Dictionary<string, string>(reg);
            ed.RunFn("Bảng mã đoạn tường", () => write(nw), () => write(old), null);
        }

        /// <summary>
        /// Each point is x, y and angle in degrees. The result holds one wall-segment ID per point,
        /// and the registry is written back only when it changed.
        /// </summary>
        public static List<string> Pieces(CadEditor ed, List<double[]> pts)
        {
            ACadSharp.CadDocument doc = ed.Doc;
            Project prj = KcCad.Load(doc, null);
            string[] res = new string[pts.Count];
            List<Ctx> cs = Contexts(doc, prj);
            Dictionary<string, string> reg = ReadReg(doc);
            bool dirty = false;
            List<Tuple<int, string, string, double, double>> newAt = new List<Tuple<int, string, string, double, double>>();
            string[] fb = new string[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                double[] gm = pts[i];
                Ctx c = At(cs, gm[0], gm[1]);
                string code = c != null ? c.Code : "";
                // The angle is folded into 0–180 and rounded to a quarter turn, then reduced to 0
                // or 1: 170° gives 2, which becomes 0, while −80° becomes 100° and gives 1.
                int ang = (int)(Math.Round((((gm[2] % 180.0) + 180.0) % 180.0) / 90.0) % 2);
                string key = code + "|" + SigOf("TG", c, gm[0], gm[1], "|" + ang);
                // For frames without a storey code, a second key is built in absolute coordinates
                // with no frame origin; this is the same key an uncontained point would get.
                if (c != null && code == "") fb[i] = "|" + SigOf("TG", null, gm[0], gm[1], "|" + ang);
                string s;
                if (reg.TryGetValue(key, out s)) res[i] = s;
                else newAt.Add(Tuple.Create(i, code, key, gm[1] - (c != null ? c.Oy : 0), gm[0] - (c != null ? c.Ox : 0)));
            }

            // Segments that already matched a registry key claim their IDs up front, so they
            // cannot be handed to another segment.
            HashSet<string> claimed = new HashSet<string>(res.Where(s => s != null));
            foreach (var o in newAt.OrderBy(t => t.Item2, StringComparer.Ordinal)
                .ThenByDescending(t => Math.Round(t.Item4 / 500)).ThenBy(t => t.Item5))
            {
                string got;
                // Checked again because an earlier segment in this loop may have registered the
                // same cell and direction.
                if (reg.TryGetValue(o.Item3, out got)) { res[o.Item1] = got; claimed.Add(got); continue; }
                string lost = fb[o.Item1];
                // The absolute-coordinate ID is adopted, and re-registered under the frame key,
                // only if it is unclaimed and no other key maps to it.
                if (lost != null && reg.TryGetValue(lost, out got) && !claimed.Contains(got)
                    && reg.Count(kv => kv.Value == got) == 1)
                { reg[o.Item3] = got; res[o.Item1] = got; claimed.Add(got); dirty = true; continue; }
                // The new number follows the highest one registered under this storey's wall keys;
                // keys with no number count as 0, so an empty registry starts at 1.
                int num = reg.Where(kv => kv.Key.StartsWith(o.Item2 + "|TG|", StringComparison.Ordinal))
                    .Select(kv => NumOf(kv.Value)).DefaultIfEmpty(0).Max() + 1;
                string v = Fmt(o.Item2, "TG", false, num);
                reg[o.Item3] = v; res[o.Item1] = v; claimed.Add(v); dirty = true;
            }
            // Nothing is written, and no undo step is recorded, when every segment was already
            // registered.
            if (dirty) WriteReg(ed, reg);
            return res.ToList();
        }

        /// <summary>
        /// Matches the query without regard to case, either exactly or as a substring, and returns
        /// each entity with its ID in its stored spelling.
        /// </summary>
        public static List<Tuple<Entity, string>> Find(ACadSharp.CadDocument doc, string q, bool exact)
        {
            List<Tuple<Entity, string>> hit = new List<Tuple<Entity, string>>();
            q = q.Trim().ToUpperInvariant();
            foreach (Entity e in doc.Entities.OrderBy(x => x.Handle))
            {
                string id = Kx.Values(e, App).OfType<string>().FirstOrDefault();
                if (id == null)
                {
                    MText mt = e as MText;
                    // Entities without ID data can still match through MText tagged KT_KLID, whose
                    // plain text is used with all whitespace removed.
                    if (mt != null && Kx.Has(e, "KT_KLID"))
                        id = Regex.Replace(CadScene.MTextPlain(mt) ?? "", @"\s+", "");
                }
                if (id == null) continue;
                string u = id.ToUpperInvariant();
                if (exact ? u == q : u.Contains(q)) hit.Add(Tuple.Create(e, id));
            }
            return hit;
        }
    }
}
