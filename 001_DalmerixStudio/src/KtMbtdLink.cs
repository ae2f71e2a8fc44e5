/*
 * Keeps a two-way link between entities drawn into a CAD drawing and the .mbtd layout file they
 * came from, storing one XRecord per link (keys L1, L2, …) under the VNM_MBTD dictionary. New and
 * End collect everything created since a handle seed, fingerprint each entity with Sig, and write
 * the record through Put as an undoable step. List, Check and Diff later compare those
 * fingerprints and the file header read by HeadOf against the drawing to report edits, erasures or
 * a newer file. Begin and End form a redraw session: Begin snapshots the shared TorvoLia.PlanState
 * and UiMem values, loads the file into them and records a seed, and End relinks what was drawn
 * and then restores the snapshot through Cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{
    // LIÊN KẾT 2 CHIỀU bản vẽ ↔ file .mbtd (VNM_MBTD trong .dwg, mỗi liên kết 1 XRECORD: L1, L2...).
    // Mọi thứ ghi/đọc qua Entry.Code + Value. Handle entity lưu chuỗi hex; handle ≥ HandleSeed = sinh
    // lần này. Hình chiếu (VNM_VIEWS) ghi theo tên hình ở code 301.
    public static class KtMbtdLink
    {
        public const string Dict = "VNM_MBTD";
        /// <summary>
        /// Put writes this tag at code 6, and Parse sets Rec.ByLorlefen only when code 6 matches it
        /// exactly, so Diff infers edits only for records carrying this tag.
        /// </summary>
        public const string Writer = "LORLEFEN";                     // code 6: bên ghi liên kết
        /// <summary>
        /// Optional hooks for the drag-and-drop frame's current file; New and SaveFile read the
        /// getter and call the setter only when the getter returns an empty value.
        /// </summary>
        public static Func<string> FrameFileGet;                 // khung kéo thả ↔ liên kết 2 chiều (file)
        public static Action<string> FrameFileSet;
        /// <summary>
        /// Put splits the handle list and the view list into entries of at most this many
        /// characters, and Parse appends them back in entry order.
        /// </summary>
        private const int Chunk = 1800;                          // chuỗi dài tách thành nhiều entry
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        public static bool LinkOnDraw = true;

        public sealed class Rec
        {
            /// <summary>
            /// Key is the dictionary entry name; Path, Id, Lot and Drawn are stored at codes 1, 2,
            /// 4 and 3.
            /// </summary>
            public string Key = "", Path = "", Id = "", Lot = "", Drawn = "";
            /// <summary>
            /// Ox, Oy are stored as the point at code 10 and Ux, Uy as the point at code 11; Begin
            /// copies all four into PlanState.
            /// </summary>
            public double Ox, Oy, Ux = 1d, Uy;
            public long Rev;
            /// <summary>
            /// Maps an upper-case hex handle, as written by Collect, to the Sig fingerprint taken
            /// when the entity was linked.
            /// </summary>
            public Dictionary<string, string> Ents = new Dictionary<string, string>();
            /// <summary>
            /// Ids of linked view records from KtStair, kept by name instead of by handle.
            /// </summary>
            public List<string> Views = new List<string>();
            public bool ByLorlefen;
        }

        public sealed class Head { public string Id = "", By = "", Saved = ""; public long Rev; }

        /// <summary>
        /// State is one of "ok", "moi", "khac", "hong" or "mat" as chosen in List; FileRev stays -1
        /// when HeadOf returns no header.
        /// </summary>
        public sealed class Item { public Rec R; public string State = "ok"; public long FileRev = -1; }

        public sealed class CheckRes
        {
            public bool HasFile, SameId;
            public long FileRev = -1, DrawnRev;
            public int Edited, Erased;
            public string Desc = "", By = "", Saved = "";
        }

        /// <summary>
        /// Returns the number after the first character of a key, so "L12" gives 12; null,
        /// one-character or non-numeric keys such as "Lx" give 0 and sort first in All.
        /// </summary>
        static int KeyNum(string k)
        {
            int n;
            return k != null && k.Length > 1 && int.TryParse(k.Substring(1), out n) ? n : 0;
        }

        /// <summary>
        /// Yields consecutive slices, so a 4000-character string gives 1800, 1800 and 400; an empty
        /// string still yields one empty slice so that Put writes at least one entry.
        /// </summary>
        static IEnumerable<string> Chunks(string s)
        {
            for (int i = 0; i < s.Length; i += Chunk) yield return s.Substring(i, Math.Min(Chunk, s.Length - i));
            if (s.Length == 0) yield return "";
        }

        /// <summary>
        /// Unknown codes are ignored, and a code 90 value that does not convert leaves Rev at 0.
        /// </summary>
        static Rec Parse(XRecord xr)
        {
            Rec r = new Rec();
            StringBuilder ents = new StringBuilder();
            StringBuilder views = new StringBuilder();
            foreach (XRecord.Entry e in xr.Entries)
                switch (e.Code)
                {
                    case 1: r.Path = Convert.ToString(e.Value, CI); break;
                    case 2: r.Id = Convert.ToString(e.Value, CI); break;
                    case 3: r.Drawn = Convert.ToString(e.Value, CI); break;
                    case 4: r.Lot = Convert.ToString(e.Value, CI); break;
                    case 6: r.ByLorlefen = Convert.ToString(e.Value, CI) == Writer; break;
                    case 90: try { r.Rev = Convert.ToInt64(e.Value, CI); } catch { } break;
                    case 10: if (e.Value is CSMath.XYZ c0) { r.Ox = c0.X; r.Oy = c0.Y; } break;
                    case 11: if (e.Value is CSMath.XYZ c1) { r.Ux = c1.X; r.Uy = c1.Y; } break;
                    case 300: ents.Append(Convert.ToString(e.Value, CI)); break;   // entry gộp lại theo thứ tự
                    case 301: views.Append(Convert.ToString(e.Value, CI)); break;
                }
            // The joined code 300 text is "handle:signature" pairs separated by spaces; a pair
            // without a colon, or with the colon first, is dropped, and a repeated handle keeps
            // its last signature.
            string[] parts = ents.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                int i = part.IndexOf(':');
                if (i > 0) r.Ents[part.Substring(0, i)] = part.Substring(i + 1);
            }
            r.Views = views.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return r;
        }

        /// <summary>
        /// Returns an empty list when the document or dictionary is missing; an entry that is not
        /// an XRecord, has no name or fails to parse is skipped.
        /// </summary>
        public static List<Rec> All(CadDocument doc)
        {
            List<Rec> R = new List<Rec>();
            CadDictionary d;
            if (doc == null || !doc.RootDictionary.TryGetEntry(Dict, out d) || d == null) return R;
            foreach (NonGraphicalObject e in d)
            {
                XRecord xr = e as XRecord;
                if (xr == null || e.Name == null) continue;
                try { Rec r = Parse(xr); r.Key = e.Name; R.Add(r); } catch { }
            }
            // Sorting by the numeric part keeps L2 before L10, which a plain string sort would
            // not.
            return R.OrderBy(r => KeyNum(r.Key)).ToList();
        }

        /// <summary>
        /// Re-reads the whole dictionary on every call, so the returned Rec is a fresh copy that
        /// does not track later changes.
        /// </summary>
        public static Rec Find(CadDocument doc, string key)
        {
            foreach (Rec r in All(doc))
                if (r.Key == key) return r;
            return null;
        }

        /// <summary>
        /// Creates the VNM_MBTD dictionary on first use and, when r.Key is empty, assigns the next
        /// key before building the record.
        /// </summary>
        public static void Put(CadEditor ed, Rec r)
        {
            CadDocument doc = ed.Doc;
            CadDictionary d;
            if (!doc.RootDictionary.TryGetEntry(Dict, out d) || d == null)
            {
                d = new CadDictionary(Dict);
                doc.RootDictionary.Add(d);
            }
            if (string.IsNullOrEmpty(r.Key))       // CẤP KHOÁ Ở ĐÂY: số lớn nhất + 1, bắt đầu từ L1
            {
                int mx = 1;
                // Takes one more than the highest key number present, with a floor of 1: keys L1
                // and L3 give L4, and an empty dictionary gives L1.
                foreach (NonGraphicalObject e in d) mx = Math.Max(mx, KeyNum(e.Name) + 1);
                r.Key = "L" + mx.ToString(CI);
            }
            XRecord xr = new XRecord(r.Key);
            xr.CreateEntry(1, r.Path ?? "");
            xr.CreateEntry(2, r.Id ?? "");
            // Rev is clamped to int.MaxValue because DXF group code 90 holds a 32-bit integer, and
            // larger values would not fit.
            xr.CreateEntry(90, (int)Math.Min(int.MaxValue, r.Rev));
            xr.CreateEntry(3, r.Drawn ?? "");
            xr.CreateEntry(4, r.Lot ?? "");
            xr.CreateEntry(10, new CSMath.XYZ(r.Ox, r.Oy, 0));
            xr.CreateEntry(11, new CSMath.XYZ(r.Ux, r.Uy, 0));
            xr.CreateEntry(6, Writer);
            string sow = string.Join(" ", r.Ents.Select(kv => kv.Key + ":" + kv.Value));
            foreach (string s in Chunks(sow)) xr.CreateEntry(300, s);
            string some = string.Join(" ", r.Views);
            foreach (string s in Chunks(some)) xr.CreateEntry(301, s);
            // The current record under the same key is fetched before the swap, so the reversing
            // action can reinstate it, or leave the key empty if there was none.
            XRecord old = null;
            d.TryGetEntry(r.Key, out old);
            string kk = r.Key;
            CadDictionary dd = d;
            // ByLorlefen is set on the in-memory Rec, because Put always writes the Writer tag at code
            // 6.
            r.ByLorlefen = true;
            // RunFn receives an apply action that replaces any record under the key with the new
            // one, and a reversing action that removes it and puts back the earlier record.
            ed.RunFn("Liên kết MBTD " + kk, () =>
            {
                XRecord o;
                if (dd.TryGetEntry(kk, out o)) dd.Remove(kk);
                dd.Add(xr);
            }, () =>
            {
                XRecord o;
                if (dd.TryGetEntry(kk, out o)) dd.Remove(kk);
                if (old != null) dd.Add(old);
            });
        }

        /// <summary>
        /// Does nothing when the dictionary or key is absent; otherwise removal goes through RunFn,
        /// and the reversing action re-adds the same record object only if the key is still free.
        /// </summary>
        public static void Remove(CadEditor ed, string key)
        {
            CadDictionary d;
            XRecord old;
            if (!ed.Doc.RootDictionary.TryGetEntry(Dict, out d) || d == null) return;
            if (!d.TryGetEntry(key, out old) || old == null) return;
            ed.RunFn("Bỏ liên kết MBTD " + key, () => { XRecord o; if (d.TryGetEntry(key, out o)) d.Remove(key); },
                () =>
                {
                    XRecord o;
                    if (!d.TryGetEntry(key, out o)) d.Add(old);
                });
        }

        /// <summary>
        /// Rounds to whole units, so 1234.6 gives "1235"; box corners within half a unit of the
        /// stored value keep the same signature.
        /// </summary>
        static string R(double v) { return Math.Round(v).ToString("0", CI); }   // dung sai 1mm

        // Bounding-box entity: ModelCs.BoxOf trước, không có thì tính riêng cho MText / TextEntity.
        static double[] BoxOf(CadEditor ed, Entity e)
        {
            double[] q = null;
            // ModelCs.BoxOf is tried first; a null result or an exception falls through to
            // MTextBox, and attribute text is excluded from that fallback.
            try { q = ed.ModelCs.BoxOf(e); } catch { }
            if (q != null) return q;
            try
            {
                if (e is MText) return MTextBox.Box((MText)e);
                if (e is TextEntity && !(e is AttributeBase)) return MTextBox.TextBox((TextEntity)e);
            }
            catch { }
            return null;
        }

        // Chữ ký entity: trùng thì đối tượng đó chưa đổi (lớp/màu/nét/khung/chữ/kích thước/block ⇒ báo sửa).
        public static string Sig(CadEditor ed, Entity e)
        {
            StringBuilder q = new StringBuilder();
            q.Append(e.GetType().Name).Append('|').Append(e.Layer != null ? e.Layer.Name : "").Append('|')
             .Append(!e.Color.IsByLayer ? e.Color.Index.ToString(CI) : "256")
             .Append('|').Append(e.LineType != null ? e.LineType.Name : "").Append('|');
            double[] b = BoxOf(ed, e);
            if (b != null) q.Append(R(b[0])).Append(',').Append(R(b[1])).Append(',').Append(R(b[2])).Append(',').Append(R(b[3]));
            else q.Append('-');
            MText t = e as MText;
            if (t != null) q.Append("|T").Append(t.Value);
            else { TextEntity tx = e as TextEntity; if (tx != null) q.Append("|T").Append(tx.Value); }
            Dimension dm = e as Dimension;
            // Dimension and hatch details are wrapped in try blocks, so a property that throws
            // only drops that part of the key.
            if (dm != null) { try { q.Append("|D").Append(R(dm.Measurement)).Append(dm.Text); } catch { } }
            Hatch h = e as Hatch;
            if (h != null) { try { q.Append("|H").Append(h.Pattern != null ? h.Pattern.Name : "").Append(h.Paths.Count.ToString(CI)); } catch { } }
            Insert ins = e as Insert;
            if (ins != null)
                q.Append("|B").Append(R(ins.InsertPoint.X)).Append(',').Append(R(ins.InsertPoint.Y)).Append(',')
                 .Append(Math.Round(ins.Rotation, 4).ToString(CI)).Append(',')
                 .Append(Math.Round(ins.XScale, 4).ToString(CI)).Append(',').Append(Math.Round(ins.YScale, 4).ToString(CI));
            // 32-bit FNV-1a over the UTF-16 characters, with unsigned overflow wrapping; the
            // result is always 8 lower-case hex digits, for comparison against Rec.Ents values.
            uint h32 = 2166136261u;
            string s2 = q.ToString();
            for (int i = 0; i < s2.Length; i++) { h32 = (h32 ^ s2[i]) * 16777619u; }
            return h32.ToString("x8", CI);
        }

        /// <summary>
        /// Checks run in order, so an insert is bucketed by block or layer name before any
        /// layer-only rule; all matching is done on upper-cased names.
        /// </summary>
        static string KindOf(Entity e)                  // mô tả sửa — suy từ lớp/khối/kiểu
        {
            string ly = (e.Layer != null ? e.Layer.Name : "").ToUpperInvariant();
            Insert ins = e as Insert;
            if (ins != null)
            {
                string bn = (ins.Block != null ? ins.Block.Name : "") ?? "";
                string u = bn.ToUpperInvariant();
                if (u.Contains("CỬA") || u.Contains("CUA") || ly.Contains("CUA")) return "cửa / cửa sổ";
                if (u.Contains("THANG MÁY")) return "thang máy";
                return "đồ nội thất / block";
            }
            if (e is MText || e is TextEntity) return "chữ";
            if (e is Dimension) return "DIM";
            if (ly.Contains("TUONG") || ly.Contains("LANCAN") || ly.Contains("RAO")) return "tường / lan can";
            if (ly.Contains("COT")) return "cột";
            if (ly.Contains("TRUC")) return "trục";
            return "nét khác";
        }

        /// <summary>
        /// Parses the hex handle text that Collect writes; unparsable input gives 0, which EntOf
        /// treats as not found.
        /// </summary>
        static ulong Hx(string h)
        {
            ulong v;
            return ulong.TryParse(h, System.Globalization.NumberStyles.HexNumber, CI, out v) ? v : 0UL;
        }

        /// <summary>
        /// Returns an entity only when the handle resolves, it belongs to this document and it
        /// still has an owner, so erased or detached entities count as gone.
        /// </summary>
        static Entity EntOf(CadDocument doc, string h)
        {
            ulong hv = Hx(h);
            CadObject o;
            if (hv != 0 && doc.TryGetCadObject(hv, out o) && o is Entity)
            {
                Entity e = (Entity)o;
                if (e.Document == doc && e.Owner != null) return e;
            }
            return null;
        }

        public static ulong Seed(CadDocument doc) { return doc.Header.HandleSeed; }

        // VẼ MỚI: hình chiếu (handle ≥ seed) ghi theo tên + đối tượng sinh ra không thuộc hình chiếu
        public static void Collect(CadEditor ed, ulong seed, Dictionary<string, string> ents, List<string> views)
        {
            CadDocument doc = ed.Doc;
            HashSet<ulong> vh = new HashSet<ulong>();
            foreach (KtStair.ViewRec v in KtStair.All(doc))
            {
                foreach (ulong h in v.Handles) vh.Add(h);
                // A view counts as new only when its smallest handle is at or above the seed,
                // meaning every part of it was created in this run; older views are not added.
                if (v.Handles.Count > 0 && v.Handles.Min() >= seed && v.Id != null) views.Add(v.Id);
            }
            foreach (Entity e in doc.Entities)
                if (e.Handle >= seed && !vh.Contains(e.Handle)) ents[e.Handle.ToString("X")] = Sig(ed, e);
        }

        /// <summary>
        /// Walks every stored handle: a missing entity counts as erased, and a changed signature
        /// counts as edited and is tallied under its KindOf bucket.
        /// </summary>
        public static void Diff(CadEditor ed, Rec r, out int edited, out int erased, out string desc)
        {
            edited = erased = 0;
            Dictionary<string, int> by = new Dictionary<string, int>();
            foreach (KeyValuePair<string, string> kv in r.Ents)
            {
                Entity e = EntOf(ed.Doc, kv.Key);
                if (e == null) { erased++; continue; }
                // Erasures are still counted for records from another writer; only the signature
                // comparison is skipped.
                if (!r.ByLorlefen) continue;        // liên kết do bên khác ghi — không suy diễn sửa
                if (Sig(ed, e) != kv.Value)
                {
                    edited++;
                    string k = KindOf(e);
                    int c;
                    by.TryGetValue(k, out c);
                    by[k] = c + 1;
                }
            }
            // Buckets are listed by count, highest first, for example "3 chữ, 1 DIM"; the result
            // is an empty string when nothing was edited.
            desc = string.Join(", ", by.OrderByDescending(kv => kv.Value).Select(kv => kv.Value.ToString(CI) + " " + kv.Key));
        }

        /// <summary>
        /// A link stays alive while any stored entity still resolves, or while any linked view Id
        /// is still present, with Id matching ignoring case.
        /// </summary>
        public static bool Alive(CadDocument doc, Rec r)
        {
            if (r.Ents.Keys.Any(h => EntOf(doc, h) != null)) return true;
            HashSet<string> ids = new HashSet<string>(KtStair.All(doc).Select(v => v.Id), StringComparer.OrdinalIgnoreCase);
            return r.Views.Any(ids.Contains);   // chỉ còn hình chiếu = vẫn sống
        }

        /// <summary>
        /// Gathers linked entities and every entity of the linked views, de-duplicated by
        /// reference, deletes them through ed.Delete and returns that call's count.
        /// </summary>
        public static int Erase(CadEditor ed, Rec r)
        {
            CadDocument doc = ed.Doc;
            List<Entity> all = new List<Entity>();
            HashSet<Entity> set = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            foreach (string h in r.Ents.Keys)
            {
                Entity e = EntOf(doc, h);
                if (e != null && set.Add(e)) all.Add(e);
            }
            CadDictionary vr;
            doc.RootDictionary.TryGetEntry("VNM_VIEWS", out vr);
            List<XRecord> drop = new List<XRecord>();   // REMOVE hình chiếu làm TRONG lambda undo
            // Views are matched against r.Views with case-sensitive List.Contains, unlike the
            // case-insensitive check in Alive.
            if (vr != null && r.Views.Count > 0)
            {
                foreach (KtStair.ViewRec v in KtStair.All(doc))
                {
                    if (!r.Views.Contains(v.Id)) continue;
                    foreach (ulong h in v.Handles)
                    {
                        CadObject o;
                        if (doc.TryGetCadObject(h, out o) && o is Entity)
                        {
                            Entity e = (Entity)o;
                            if (e.Document == doc && e.Owner != null && set.Add(e)) all.Add(e);
                        }
                    }
                    XRecord xr;
                    if (vr.TryGetEntry(v.Id, out xr) && xr != null) drop.Add(xr);
                }
            }
            int n = all.Count > 0 ? ed.Delete(all) : 0;
            // View records are removed in their own RunFn step after the delete, and the reversing
            // action re-adds each one only if its name is free again.
            if (drop.Count > 0)
                ed.RunFn("Bỏ hình liên kết MBTD", () =>
                {
                    foreach (XRecord xr in drop) { XRecord o; if (vr.TryGetEntry(xr.Name, out o)) vr.Remove(xr.Name); }
                }, () =>
                {
                    foreach (XRecord xr in drop) { XRecord o; if (!vr.TryGetEntry(xr.Name, out o)) vr.Add(xr); }
                });
            return n;
        }

        /// <summary>
        /// Returns null for a missing path, an unreadable file, a file without the marker, or any
        /// exception; fields not found keep "" or 0.
        /// </summary>
        public static Head HeadOf(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // Chỉ đọc đệm ĐẦU file; đòi "Free"/"Dalmerix" MỚI coi là phương án bố trí.
                string body;
                // The share flags let the file be opened even while another program has it open
                // for writing or deletion.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamReader rd = new StreamReader(fs, Encoding.UTF8))
                {
                    char[] buf = new char[8192];
                    // One Read call of up to 8192 characters, so header fields further into the
                    // file are not seen.
                    int n = rd.Read(buf, 0, buf.Length);
                    body = new string(buf, 0, n);
                }
                // A file that does not contain the quoted "Free" or "Dalmerix" marker counts as
                // not a layout, and null is returned. Callers then report the link as broken or
                // missing.
                if (!body.Contains("\"Free\"") && !body.Contains("\"Dalmerix\"")) return null;
                Head h = new Head();
                // Each regex takes the first match in the buffer, so a nested object with the same
                // key placed earlier would win.
                Match m = Regex.Match(body, "\"Id\"\\s*:\\s*\"([^\"]*)\"");
                if (m.Success) h.Id = m.Groups[1].Value;
                m = Regex.Match(body, "\"Rev\"\\s*:\\s*(\\d+)");
                if (m.Success) h.Rev = long.Parse(m.Groups[1].Value, CI);
                m = Regex.Match(body, "\"By\"\\s*:\\s*\"([^\"]*)\"");
                if (m.Success) h.By = m.Groups[1].Value;
                m = Regex.Match(body, "\"Saved\"\\s*:\\s*\"([^\"]*)\"");
                if (m.Success) h.Saved = m.Groups[1].Value;
                return h;
            }
            catch { return null; }
        }

        /// <summary>
        /// named reports whether the folder came from the drawing's own rooted path.
        /// </summary>
        public static string DrawingDir(CadDocument doc, out bool named)   // bản vẽ đặt file đây
        {
            named = false;
            try
            {
                string pth = DalmerixCad.PathOf(doc);
                // A drawing without a rooted path has no folder of its own. In that case the
                // DALMERIX_OUTDIR folder is used, or a folder under Documents, and it is created
                // if needed.
                if (!string.IsNullOrEmpty(pth) && Path.IsPathRooted(pth)) { named = true; return Path.GetDirectoryName(pth); }
            }
            catch { }
            string d = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
            if (string.IsNullOrEmpty(d)) d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dalmerix MBTD");
            // CreateDirectory does nothing if the folder already exists, so this is safe to call
            // every time.
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Builds the base name from the drawing file, or from width and depth in thousands plus
        /// the level count, for example W 6000 and D 20500 with 3 levels give "MBTD 6x20.5 3 tang".
        /// </summary>
        public static string DefaultPath(CadDocument doc, TorvoLia.PgFree e)
        {
            // Tên đã có file của bố trí khác (Id khác) thì đánh số tiếp
            bool named;
            string dir = DrawingDir(doc, out named);
            string name = named ? Path.GetFileNameWithoutExtension(DalmerixCad.PathOf(doc)) + " - MBTD"
                                : "MBTD " + (e.O.W / 1000d).ToString("0.##", CI) + "x" + (e.O.D / 1000d).ToString("0.##", CI)
                                  + " " + e.O.Levels.Count.ToString(CI) + " tang";
            string mine = (e.Doc != null) ? e.Doc.Id : null;
            // Tries the base name, then " (2)" to " (99)", taking the first path that does not
            // exist or whose header Id equals the current layout's Id; otherwise a timestamped
            // name is used.
            for (int i = 1; i < 100; i++)
            {
                string p = Path.Combine(dir, name + (i > 1 ? " (" + i.ToString(CI) + ")" : "") + ".mbtd");
                Head h = HeadOf(p);
                if (!File.Exists(p) || (h != null && !string.IsNullOrEmpty(mine) && h.Id == mine)) return p;
            }
            return Path.Combine(dir, name + " " + DateTime.Now.ToString("yyyyMMdd_HHmmss", CI) + ".mbtd");
        }

        /// <summary>
        /// Saves a timestamped copy into a Dalmerix_saoluu subfolder of the drawing folder and
        /// returns its path.
        /// </summary>
        public static string Backup(CadDocument doc)   // trước MBTDNAP — lưu bản sao, giữ nguyên đường dẫn bản vẽ
        {
            bool named;
            string src = Path.Combine(DrawingDir(doc, out named), "Dalmerix_saoluu");
            Directory.CreateDirectory(src);
            string pth = DalmerixCad.PathOf(doc);
            string p = Path.Combine(src, (named ? Path.GetFileNameWithoutExtension(pth) : "Ban ve")
                + " - truoc MBTDNAP " + DateTime.Now.ToString("yyyyMMdd_HHmmss", CI) + ".dwg");
            // The finally block puts the drawing's recorded path back if it differs after the
            // save, so later saves still target the original file.
            try { DalmerixCad.Save(doc, p); } finally { try { if (DalmerixCad.PathOf(doc) != pth) DalmerixCad.SetPath(doc, pth); } catch { } }
            return p;
        }

        // "x,y x,y ..." mm — đường bao khu đất
        public static string LotStr(List<double[]> lot)
        {
            // Each point is written with up to two decimals, so {1000.456, 0} becomes "1000.46,0".
            return lot == null ? "" : string.Join(" ", lot.Select(q => q[0].ToString("0.##", CI) + "," + q[1].ToString("0.##", CI)));
        }

        // Chuỗi rỗng hoặc dưới 3 điểm ⇒ null
        public static List<double[]> LotParse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            List<double[]> L = new List<double[]>();
            // Parts that are not exactly two numbers are skipped, so "0,0 10,0 x 10,10" still
            // yields three points.
            foreach (string part in s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] q = part.Split(',');
                double x, y;
                if (q.Length == 2 && double.TryParse(q[0], System.Globalization.NumberStyles.Float, CI, out x) &&
                    double.TryParse(q[1], System.Globalization.NumberStyles.Float, CI, out y)) L.Add(new double[] { x, y });
            }
            return L.Count >= 3 ? L : null;
        }

        // Cờ hiển thị của phương án ghi trong file

        public static readonly string[] FlagKeys = new[] { "furn", "label", "dim", "axes", "cut", "elev", "steps", "sets" };

        /// <summary>
        /// CopyRoof is attempted first and any exception is ignored, so the display settings below
        /// are written even when that step fails.
        /// </summary>
        static Dictionary<string, string> Extra(TorvoLia.PgFree e)
        {
            try { if (e != null && e.O != null && TorvoLia.PlanState.Opt != null) TorvoLia.PlanState.Opt.CopyRoof(e.O); } catch { }
            return new Dictionary<string, string>
            {
                { "flags", string.Concat(FlagKeys.Select(k => TorvoLia.PlanState.Flag(k) ? "1" : "0")) },
                { "cutn", TorvoLia.PlanState.CutN.ToString(CI) }, { "cutmode", TorvoLia.PlanState.CutCustom ? "1" : "0" },
                { "cutlist", TorvoLia.UiMem.Get("mbtd_cutlist") }, { "elevn", TorvoLia.PlanState.ElevN.ToString(CI) },
            };
        }

        /// <summary>
        /// Writes back what Extra produced: a short flags string only sets its leading keys, and
        /// cut or elevation counts that are not integers are left unchanged.
        /// </summary>
        static void ApplyExtra(IDictionary<string, string> ex)
        {
            if (ex == null) return;
            string v;
            int n;
            if (ex.TryGetValue("flags", out v) && v != null)
                for (int i = 0; i < Math.Min(v.Length, FlagKeys.Length); i++) TorvoLia.UiMem.Set("mbtd_" + FlagKeys[i], v[i] == '1' ? "1" : "0");
            if (ex.TryGetValue("cutn", out v) && int.TryParse(v, out n)) TorvoLia.PlanState.CutN = n;
            if (ex.TryGetValue("elevn", out v) && int.TryParse(v, out n)) TorvoLia.PlanState.ElevN = n;
            if (ex.TryGetValue("cutmode", out v)) TorvoLia.PlanState.CutCustom = v == "1";
            if (ex.TryGetValue("cutlist", out v)) TorvoLia.UiMem.Set("mbtd_cutlist", v ?? "");
        }

        // Lưu bố trí đang sửa vào file .mbtd + ghi liên kết với các đối tượng vừa vẽ.
        // forced: ép ghi đúng file đó và KHÔNG trỏ khung kéo thả sang file này.
        public static string New(CadEditor ed, ulong seed, string forced = null)
        {
            CadDocument doc = ed.Doc;
            if (!TorvoLia.PlanState.Editing || TorvoLia.PlanState.Edit == null || TorvoLia.PlanState.EditPlan == null)
                return "Phương án máy đề xuất: chưa liên kết file .mbtd (muốn sửa ở Dalmerix 3D / app rồi cập nhật bản vẽ: mở khung kéo thả → \"Từ phương án máy\" → vẽ).";
            TorvoLia.PgFree e = TorvoLia.PlanState.Edit;
            if (e.Doc != null && e.Doc.ReadOnly) return "Bố trí mở từ file của bản Dalmerix mới hơn (chỉ xem) — không lưu được, chưa liên kết với bản vẽ.";
            Dictionary<string, string> ents = new Dictionary<string, string>();
            List<string> views = new List<string>();
            Collect(ed, seed, ents, views);
            if (ents.Count == 0 && views.Count == 0) return "";    // không thêm gì — giữ liên kết cũ
            string path = forced;
            // Path priority is the forced path, then the frame's file, then DefaultPath when the
            // path is empty, not rooted or in a missing folder.
            if (path == null) { try { path = FrameFileGet != null ? FrameFileGet() : null; } catch { path = null; } }
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || !Directory.Exists(Path.GetDirectoryName(path)))
                path = DefaultPath(doc, e);
            // Written as UTF-8 without a byte-order mark, and before the link record, so a failed
            // write throws before Put runs.
            File.WriteAllText(path, TorvoLia.PlanStore.Save(e, Extra(e), true), new UTF8Encoding(false));
            // Khung kéo thả chưa có file thì mới trỏ vào file vừa ghi
            if (forced == null && FrameFileSet != null) { try { if (string.IsNullOrEmpty(FrameFileGet != null ? FrameFileGet() : null)) FrameFileSet(path); } catch { } }
            // Rev and Id come from the layout document just saved, so List later reports "ok"
            // until the file's header Rev rises above this value.
            Rec r = new Rec { Path = path, Id = e.Doc.Id, Rev = e.Doc.Rev, Drawn = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI),
                              Ox = TorvoLia.MbtdCmds.dOx, Oy = TorvoLia.MbtdCmds.dOy,
                              Ux = TorvoLia.MbtdCmds.dUx, Uy = TorvoLia.MbtdCmds.dUy,
                              Lot = LotStr(TorvoLia.PlanState.LotPoly), Ents = ents, Views = views };
            Put(ed, r);
            return "Đã lưu bố trí vào \"" + path + "\" (lần sửa " + r.Rev.ToString(CI) + ") và liên kết với bản vẽ (" + ents.Count.ToString(CI) + " đối tượng, " + views.Count.ToString(CI) + " hình liên kết). "
                 + "Sửa bố trí ở Dalmerix 3D / app / khung kéo thả, lưu file rồi gõ MBTDNAP để vẽ lại theo file.";
        }

        /// <summary>
        /// Listing also cleans up: any link whose entities and views are all gone is removed
        /// through Remove, which is an undoable step.
        /// </summary>
        public static List<Item> List(CadEditor ed)
        {
            List<Item> Is = new List<Item>();
            foreach (Rec r in All(ed.Doc))
            {
                if (!Alive(ed.Doc, r)) { Remove(ed, r.Key); continue; }
                Head h = HeadOf(r.Path);
                Is.Add(new Item { R = r, FileRev = h != null ? h.Rev : -1,
                    State = h == null ? (File.Exists(r.Path) ? "hong" : "mat") : (h.Id != r.Id ? "khac" : (h.Rev > r.Rev ? "moi" : "ok")) });
            }
            return Is;
        }

        /// <summary>
        /// Returns null for an unknown key; otherwise combines the file header with Diff's counts
        /// for this link.
        /// </summary>
        public static CheckRes Check(CadEditor ed, string key)
        {
            Rec r = Find(ed.Doc, key);
            if (r == null) return null;
            Head h = HeadOf(r.Path);
            CheckRes K = new CheckRes { HasFile = h != null, SameId = h != null && h.Id == r.Id,
                FileRev = h != null ? h.Rev : -1, DrawnRev = r.Rev, By = h != null ? h.By : "", Saved = h != null ? h.Saved : "" };
            Diff(ed, r, out K.Edited, out K.Erased, out K.Desc);
            return K;
        }

        public static Rec Same(CadDocument doc)
        {
            if (!TorvoLia.PlanState.Editing || TorvoLia.PlanState.Edit == null || TorvoLia.PlanState.Edit.Doc == null || string.IsNullOrEmpty(TorvoLia.PlanState.Edit.Doc.Id)) return null;
            string id = TorvoLia.PlanState.Edit.Doc.Id;
            // Because All is sorted by key number, LastOrDefault picks the live link with the
            // highest key for the layout currently being edited.
            return All(doc).Where(r => r.Id == id && Alive(doc, r)).LastOrDefault();
        }

        // Lưu bố trí đang CHỈNH vào file của liên kết.
        public static string SaveFile(CadDocument doc, string key)
        {
            Rec r = Find(doc, key);
            TorvoLia.PgFree e = TorvoLia.PlanState.Edit;
            if (r == null || e == null) return "Không có liên kết / bố trí.";
            if (e.Doc != null && e.Doc.ReadOnly) return "Bố trí mở từ file của bản Dalmerix mới hơn (chỉ xem) — không lưu được.";
            try { File.WriteAllText(r.Path, TorvoLia.PlanStore.Save(e, Extra(e), true), new UTF8Encoding(false)); }
            catch (Exception ex) { return "Không ghi được " + r.Path + ": " + ex.Message; }
            try { if (FrameFileSet != null && string.IsNullOrEmpty(FrameFileGet != null ? FrameFileGet() : null))
                    FrameFileSet(r.Path); } catch { }   // KHÔNG đè file khung đang có — chỉ trỏ khi RỖNG
            return "OK";
        }

        // Đổi file nguồn cho liên kết: khóa bản vẽ giữ, kỹ sư chọn file rồi NẠP.
        public static bool SetPath(CadEditor ed, string key, string path)
        {
            Rec r = Find(ed.Doc, key);
            if (r == null) return false;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            r.Path = path;
            Put(ed, r);
            return true;
        }

        /// <summary>
        /// Carries state from Begin to End; when Err is set, Saved is null and End stops before
        /// relinking.
        /// </summary>
        public sealed class Session
        {
            public Rec R;
            public TorvoLia.PgFree Free;
            public ulong Seed;
            public Snap Saved;        // trạng thái máy lúc BEGIN — không để link vá bố trí đang làm DỞ của kỹ sư
            public string Err;
        }

        public sealed class Snap       // bản chụp những gì Begin() đụng vào — "quay về bến" sau khi lưu / hủy
        {
            /// <summary>
            /// Captures by reference the PlanState fields Begin overwrites, plus the UiMem values
            /// ApplyExtra can change, so Restore can put them back.
            /// </summary>
            public static Snap Take()
            {
                Snap q = new Snap { opt = TorvoLia.PlanState.Opt, editing = TorvoLia.PlanState.Editing, edit = TorvoLia.PlanState.Edit,
                    editPlan = TorvoLia.PlanState.EditPlan, editSig = TorvoLia.PlanState.EditSig, editOpt0 = TorvoLia.PlanState.EditOpt0,
                    hasLot = TorvoLia.PlanState.HasLot, ox = TorvoLia.PlanState.Ox, oy = TorvoLia.PlanState.Oy,
                    ux = TorvoLia.PlanState.Ux, uy = TorvoLia.PlanState.Uy, lot = TorvoLia.PlanState.LotPoly };
                foreach (string k in Keys) q.mem[k] = TorvoLia.UiMem.Get(k);
                return q;
            }
            public void Restore()
            {
                TorvoLia.PlanState.Opt = opt; TorvoLia.PlanState.Editing = editing; TorvoLia.PlanState.Edit = edit;
                TorvoLia.PlanState.EditPlan = editPlan; TorvoLia.PlanState.EditSig = editSig; TorvoLia.PlanState.EditOpt0 = editOpt0;
                TorvoLia.PlanState.HasLot = hasLot; TorvoLia.PlanState.Ox = ox; TorvoLia.PlanState.Oy = oy;
                TorvoLia.PlanState.Ux = ux; TorvoLia.PlanState.Uy = uy; TorvoLia.PlanState.LotPoly = lot;
                // A null value from the snapshot is written back as an empty string.
                foreach (KeyValuePair<string, string> kv in mem) TorvoLia.UiMem.Set(kv.Key, kv.Value ?? "");
            }
            private static readonly string[] Keys = { "mbtd_furn", "mbtd_label", "mbtd_dim", "mbtd_axes", "mbtd_cut", "mbtd_elev", "mbtd_steps", "mbtd_sets"
                                                      , "mbtd_cutn", "mbtd_cutmode", "mbtd_cutlist", "mbtd_elevn" };
            private readonly Dictionary<string, string> mem = new Dictionary<string, string>();
            private TorvoLia.PgOpt opt;
            private bool editing, hasLot;
            private TorvoLia.PgFree edit;
            private TorvoLia.PgPlan editPlan;
            private string editSig;
            private TorvoLia.PgOpt editOpt0;
            private double ox, oy, ux, uy;
            private List<double[]> lot;
        }

        /// <summary>
        /// Loads the linked file into PlanState for a redraw; every failure returns a Session with
        /// Err set and no snapshot.
        /// </summary>
        public static Session Begin(CadEditor ed, string key)
        {
            Session s = new Session();
            Rec r = Find(ed.Doc, key);
            if (r == null) { s.Err = "Không có liên kết " + key; return s; }
            if (!File.Exists(r.Path)) { s.Err = "Không thấy file " + r.Path; return s; }
            Dictionary<string, string> ex;
            string why;
            TorvoLia.PgFree f;
            TorvoLia.PgPlan p;
            List<double[]> lotPoly;
            try
            {
                // Machine settings are loaded before the file, and PlanStore.Load reads the file
                // using them.
                TorvoLia.PlanState.Load();      // luật/máy của MÁY NÀY trước
                f = TorvoLia.PlanStore.Load(File.ReadAllText(r.Path, Encoding.UTF8), TorvoLia.PlanState.Opt, out ex, out why);
                p = TorvoLia.PlanGen.FreeBuild(f);
            }
            catch (Exception ex1) { s.Err = "Không đọc được file " + r.Path + ": " + ex1.Message; return s; }
            // A layout with errors is rejected before the snapshot, so PlanState is not
            // overwritten and Cancel has nothing to restore.
            if (TorvoLia.PlanGen.EditHasErrors(p)) { s.Err = "Bố trí trong file còn lỗi (khối chồng / ô trống) — mở bằng khung kéo thả / Dalmerix 3D sửa trước."; return s; }
            // CHỤP TRẠNG THÁI MÁY: vẽ lại theo file ghi đè Opt/Edit/LotPoly/Ox... — trả lại khi kết thúc / hủy.
            s.Saved = Snap.Take();
            s.Free = f;
            s.R = r;
            TorvoLia.PlanState.Opt = f.O.Clone();   // đúng tuỳ chọn của bố trí trong file
            TorvoLia.PlanState.Editing = true;
            TorvoLia.PlanState.Edit = f;
            TorvoLia.PlanState.EditPlan = p;
            TorvoLia.PlanState.EditSig = TorvoLia.PlanState.Sig(TorvoLia.PlanState.Opt);
            TorvoLia.PlanState.EditOpt0 = TorvoLia.PlanState.Opt.Clone();
            TorvoLia.PlanState.HasLot = true;
            TorvoLia.PlanState.Ox = r.Ox; TorvoLia.PlanState.Oy = r.Oy; TorvoLia.PlanState.Ux = r.Ux; TorvoLia.PlanState.Uy = r.Uy;
            lotPoly = null;
            try { lotPoly = TorvoLia.PlanStore.LotOf(f, ex); } catch { }   // <Lot> bỏ qua khi sai
            // The file's own lot is used only when it has at least three points and is not the
            // plain width-by-depth rectangle; otherwise the lot stored in the link is parsed.
            TorvoLia.PlanState.LotPoly = lotPoly != null && lotPoly.Count >= 3 && !TorvoLia.PlanLot.IsRect(lotPoly, f.O.W, f.O.D, 1)
                ? lotPoly : LotParse(r.Lot);   // file không có khu đất riêng ⇒ lấy khu đất ghi trong liên kết
            ApplyExtra(ex);
            // The seed is read last, so everything drawn after Begin has a handle at or above it
            // and End's Collect picks it up.
            s.Seed = Seed(ed.Doc);
            return s;
        }

        // Hủy phiên → trả lại trạng thái máy lúc BEGIN.
        public static void Cancel(Session s)
        {
            if (s != null && s.Saved != null)
            {
                try { s.Saved.Restore(); }
                catch (Exception ex) { TorvoLia.RibbonUi.Log("MbtdSnap: " + ex.Message); }   // không nuốt lỗi
                s.Saved = null;
            }
        }

        /// <summary>
        /// Replaces the link's entities and views with only those created since the session seed,
        /// updates Rev, Id and Drawn from the loaded file, and writes the record.
        /// </summary>
        public static string End(CadEditor ed, Session s)
        {
            try
            {
            // The finally block runs even on this early return, so a failed session is also
            // cancelled.
            if (s == null || s.R == null || s.Err != null) return "Chưa nạp (BEGIN).";
            Dictionary<string, string> ents = new Dictionary<string, string>();
            List<string> views = new List<string>();
            Collect(ed, s.Seed, ents, views);
            Rec r = s.R;
            r.Ents = ents; r.Views = views;
            r.Rev = s.Free.Doc.Rev; r.Id = s.Free.Doc.Id; r.Drawn = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI);
            // The stored lot is kept when PlanState has none, so a link never loses its lot here.
            if (TorvoLia.PlanState.LotPoly != null) r.Lot = LotStr(TorvoLia.PlanState.LotPoly);   // liên kết giữ khu đất đang dùng
            Put(ed, r);
            return "Đã vẽ lại theo \"" + Path.GetFileName(r.Path) + "\" (lần sửa " + r.Rev.ToString(CI) + "): " + ents.Count.ToString(CI) + " đối tượng, " + views.Count.ToString(CI) + " hình liên kết.";
            }
            finally { Cancel(s); }
        }

        /// <summary>
        /// Turns a state code from List into the suffix shown after a link; "ok" and unknown codes
        /// give an empty string.
        /// </summary>
        public static string StateText(string st)
        {
            switch (st)
            {
                case "moi": return " — FILE ĐÃ SỬA";
                case "mat": return " — không thấy file";
                case "khac": return " — file là nhà khác";
                case "hong": return " — file hỏng";
                default: return "";
            }
        }
    }
}
