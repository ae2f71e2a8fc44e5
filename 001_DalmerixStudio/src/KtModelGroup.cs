/*
 * Tags entities under the App key so they form instances of a named type, each with an id, a base
 * point and a base angle. Detail instances also carry a "CT" marker. Every query rescans the
 * document, gathering tagged entities from model space and all layout blocks into instances by id.
 * Create tags a fresh selection as the first instance of a new type, and Place copies an existing
 * instance to a new base and angle. Update deletes and recopies every other instance of the same
 * type from a chosen source. After membership changes, the named document group ("MG_"/"DG_" + id)
 * is always dropped and made again rather than edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{
    /// <summary>"Nhóm mô hình" / "nhóm chi tiết": mỗi thành viên mang nhãn XData
    /// (<c>kiểu, id bản, toạ độ gốc, góc gốc, CT nếu là nhóm chi tiết</c>); đặt/cập nhật bản
    /// chép lại thành viên của bản nguồn theo phép biến đổi giữa hai gốc.</summary>
    public static class KtModelGroup
    {
        public const string App = "LORLEFEN_MG";

        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// One instance. Type, base and angle come from the first member found; Members holds every
        /// entity carrying the same id.
        /// </summary>
        public sealed class Inst
        {
            public string Type = "", Id = "";
            public double X, Y, A;
            public bool Detail;
            public List<Entity> Members = new();
            /// <summary>Không gian chứa thành viên; không có thì null.</summary>
            public BlockRecord? Space => Members.FirstOrDefault(m => m.Owner is BlockRecord)?.Owner as BlockRecord;
            /// <summary>
            /// Regroup looks at this prefix to choose the group description.
            /// </summary>
            public string GroupName => (Detail ? "DG_" : "MG_") + Id;
        }

        private static Inst? Read(Entity e)
        {
            var vals = Kx.Values(e, App);
            // Tags with fewer than five values count as untagged, so such an entity is treated as
            // belonging to no instance.
            if (vals.Count < 5)
            {
                return null;
            }

            // Non-double values fall back to 0, so a base or angle stored as another type reads as
            // 0 instead of throwing.
            Func<object, double> num = o => o is double v ? v : 0d;
            return new Inst
            {
                Type = Convert.ToString(vals[0], CI),
                Id = Convert.ToString(vals[1], CI),
                X = num(vals[2]),
                Y = num(vals[3]),
                A = num(vals[4]),
                Detail = vals.Count > 5 && Convert.ToString(vals[5], CI) == "CT"
            };
        }

        /// <summary>
        /// The first entity seen for an id supplies the instance's fields; later entities with that
        /// id only add to Members, so any differing base or type on them is ignored. The list order
        /// follows the scan, model space first.
        /// </summary>
        public static List<Inst> All(CadDocument doc)
        {
            var byId = new Dictionary<string, Inst>();
            var list = new List<Inst>();
            foreach (var e in SpacesOf(doc).SelectMany(b => b.Entities))
            {
                var t = Read(e);
                if (t == null)
                {
                    continue;
                }

                if (!byId.TryGetValue(t.Id, out var g))
                {
                    byId[t.Id] = g = t;
                    list.Add(g);
                }
                g.Members.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Returns null when e is null or untagged; otherwise it rescans the whole document to get
        /// the instance's full member list.
        /// </summary>
        public static Inst? Of(CadDocument doc, Entity? e)
        {
            var t = e != null ? Read(e) : null;
            if (t == null)
            {
                return null;
            }
            return All(doc).FirstOrDefault(i => i.Id == t.Id);
        }

        /// <summary>
        /// Distinct type names of one kind, sorted by current culture; Create uses this to refuse a
        /// second type with the same name.
        /// </summary>
        public static List<string> Types(CadDocument doc, bool detail = false)
        {
            return All(doc)
                .Where(i => i.Detail == detail)
                .Select(i => i.Type)
                .Distinct()
                .OrderBy(s => s, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Model space comes first; a layout block that is model space itself is skipped so model
        /// entities are not visited twice.
        /// </summary>
        private static IEnumerable<BlockRecord> SpacesOf(CadDocument doc)
        {
            yield return doc.ModelSpace;
            foreach (Layout layout in doc.Layouts)
            {
                var b = layout.AssociatedBlock;
                if (b != null && b != doc.ModelSpace)
                {
                    yield return b;
                }
            }
        }

        /// <summary>Lý do đối tượng không được vào nhóm chi tiết; null nếu được.</summary>
        public static string? NotDetail(Entity e)
        {
            // Viewports are rejected first. Note the precedence: && binds tighter than ||, so
            // "name != App" only exempts the LORLEFEN_ test, and this module's own tag never
            // blocks an entity.
            if (e is Viewport)
            {
                return "khung nhìn";
            }

            foreach (var kv in e.ExtendedData)
            {
                // Null application names become empty so StartsWith cannot throw.
                var name = kv.Key.Name ?? "";
                if (name.StartsWith("KT_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("VNM_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("LORLEFEN_", StringComparison.OrdinalIgnoreCase) && name != App)
                {
                    return "cấu kiện mô hình (" + name + ")";
                }
            }
            return null;
        }

        public static string NewId()
        {
            // Format "N" gives 32 hex digits without hyphens; the first 8 are kept, upper-cased.
            return Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        /// <summary>
        /// The rotation d is the target angle minus the source angle in radians; e.g. src.A = 0.5,
        /// ang = 2.0 gives d = 1.5. Bx, By hold the source base, and Dx, Dy the offset to the new
        /// base (base 4,1 to 10,5 gives 6,4). K is fixed at 1.
        /// </summary>
        private static Xf2 Between(Inst src, double x, double y, double ang)
        {
            double d = ang - src.A;
            return new Xf2
            {
                Cos = Math.Cos(d),
                Sin = Math.Sin(d),
                Ang = d,
                K = 1d,
                Bx = src.X,
                By = src.Y,
                Dx = x - src.X,
                Dy = y - src.Y
            };
        }

        /// <summary>
        /// Writes five values, or six with the detail marker; this is the layout Read expects.
        /// </summary>
        private static void Tag(Entity e, string type, string id, double x, double y, double a, bool detail = false)
        {
            if (detail)
            {
                Kx.Set(e, App, new object[] { type, id, x, y, a, "CT" });
                return;
            }
            Kx.Set(e, App, new object[] { type, id, x, y, a });
        }

        /// <summary>
        /// Does nothing when there is no group collection or no group by that name, so callers may
        /// drop before every make.
        /// </summary>
        private static void DropGroup(CadEditor ed, string name)
        {
            var groups = GroupOps.Of(ed.Doc);
            if (groups != null && groups.TryGet(name, out Group g))
            {
                GroupOps.Drop(ed, new[] { g });
            }
        }

        /// <summary>
        /// Dropping first means the group afterwards holds exactly mem.
        /// </summary>
        private static void Regroup(CadEditor ed, string name, string type, IList<Entity> mem)
        {
            DropGroup(ed, name);
            GroupOps.Make(ed, name, mem,
                (name.StartsWith("DG_", StringComparison.Ordinal) ? "Nhóm chi tiết " : "Nhóm mô hình ") + type);
        }

        private static string Kind(bool detail) => detail ? "nhóm chi tiết" : "nhóm mô hình";

        public static string? Create(CadEditor ed, IList<Entity> sel, string type, double x, double y,
            out Inst? made, bool detail = false)
        {
            made = null;
            var doc = ed.Doc;
            // The type is cleaned before the duplicate check and tagging, so both use the same
            // name; a name that is empty after cleaning is refused.
            type = KtModelVis.Clean(type);
            var cmd = detail ? "NHOMCT" : "NHOMMH";
            if (type.Length == 0)
            {
                return "Tên kiểu nhóm trống";
            }
            // Types filters by kind, so one name may exist once as a model type and once as a
            // detail type.
            if (Types(doc, detail).Contains(type))
            {
                return "Đã có kiểu " + Kind(detail) + " \"" + type + "\" — đặt thêm bản bằng " + cmd + " D";
            }

            List<Entity> members;
            if (detail)
            {
                // Detail members must belong to the space being edited (model space if none).
                // Nulls, entities from other documents and duplicates are dropped.
                var sp = ed.Space ?? doc.ModelSpace;
                members = sel.Where(e => e != null && e.Document == doc && e.Owner == sp).Distinct().ToList();
                // Only the first rejection reason is reported.
                var bad = members.Select(NotDetail).FirstOrDefault(w => w != null);
                if (bad != null)
                {
                    return "Nhóm chi tiết chỉ gồm đối tượng 2D (nét, chữ, hatch, kích thước, block) — có " + bad + "; cấu kiện dùng NHOMMH";
                }
            }
            else
            {
                // Model groups expand the selection through ExpandIfKt first, then keep only
                // model-space entities.
                members = KtModel.ExpandIfKt(doc, sel, false)
                    .Where(e => e.Document == doc && e.Owner is BlockRecord b && b == doc.ModelSpace)
                    .Distinct()
                    .ToList();
            }

            if (members.Count == 0)
            {
                return detail ? "Không có đối tượng nào trong không gian đang sửa" : "Không có đối tượng Mô hình nào";
            }

            // If any member is already tagged, the whole selection is refused; the user must
            // ungroup it first.
            var owned = members.Select(Read).FirstOrDefault(t => t != null);
            if (owned != null)
            {
                return "Đối tượng đã thuộc " + Kind(owned.Detail) + " \"" + owned.Type + "\" — " +
                    (owned.Detail ? "NHOMCT" : "NHOMMH") + " R để rã trước";
            }

            var id = NewId();
            // The first instance is tagged with angle 0 at base (x, y); made also keeps A at its
            // default 0.
            ed.EditProps(members, e => Tag(e, type, id, x, y, 0d, detail), "Tạo " + Kind(detail) + " " + type);
            Regroup(ed, (detail ? "DG_" : "MG_") + id, type, members);
            made = new Inst { Type = type, Id = id, X = x, Y = y, Members = members, Detail = detail };
            return null;
        }

        public static string? Place(CadEditor ed, string type, double x, double y, double ang,
            out Inst? made, bool detail = false)
        {
            made = null;
            // The source is the first instance of the type in All's scan order.
            var src = All(ed.Doc).FirstOrDefault(i => i.Type == type && i.Detail == detail);
            if (src == null)
            {
                return "Không có kiểu " + Kind(detail) + " \"" + type + "\"";
            }

            // Detail copies go to the current space, and model copies always go to model space.
            var space = detail ? ed.Space ?? ed.Doc.ModelSpace : ed.Doc.ModelSpace;
            var copies = ed.CopyXform(src.Members, new[] { Between(src, x, y, ang) },
                "Đặt " + Kind(detail) + " " + type, space);
            if (copies.Count == 0)
            {
                return "Không chép được thành viên nhóm (" + ed.LastNote + ")";
            }

            // Each copy is tagged with a new id and the target base and angle, so it reads as a
            // separate instance.
            var id = NewId();
            foreach (var e in copies)
            {
                Tag(e, type, id, x, y, ang, detail);
            }
            Regroup(ed, (detail ? "DG_" : "MG_") + id, type, copies);
            made = new Inst { Type = type, Id = id, X = x, Y = y, A = ang, Members = copies, Detail = detail };
            return null;
        }

        public static int AddMembers(CadEditor ed, Inst i, IList<Entity> es)
        {
            var doc = ed.Doc;
            // Additions must come from the space the existing members live in.
            var sp = i.Space ?? doc.ModelSpace;
            var source = i.Detail ? es : KtModel.ExpandIfKt(doc, es, false);
            // Tagged entities are excluded, so members cannot be taken from other instances;
            // detail instances also apply NotDetail.
            var add = source
                .Where(e => e != null && e.Document == doc && e.Owner == sp && Read(e) == null &&
                    (!i.Detail || NotDetail(e) == null))
                .Distinct()
                .ToList();
            if (add.Count == 0)
            {
                return 0;
            }

            // New members get the instance's base and angle, so Update treats them like the
            // original members.
            ed.EditProps(add, e => Tag(e, i.Type, i.Id, i.X, i.Y, i.A, i.Detail), "Thêm vào " + Kind(i.Detail) + " " + i.Type);
            i.Members.AddRange(add);
            // The group is rebuilt only from members still in the document.
            Regroup(ed, i.GroupName, i.Type, i.Members.Where(e => e.Document == doc).ToList());
            return add.Count;
        }

        public static int RemoveMembers(CadEditor ed, Inst i, IList<Entity> es)
        {
            // Only entities tagged with this instance's id count; they lose the tag but stay in
            // the drawing.
            var rm = es.Where(e =>
            {
                var t = Read(e);
                return t != null && t.Id == i.Id;
            }).ToList();
            if (rm.Count == 0)
            {
                return 0;
            }

            ed.EditProps(rm, e => Kx.Remove(e, App), "Bỏ khỏi " + Kind(i.Detail) + " " + i.Type);
            var rest = i.Members.Where(e => !rm.Contains(e) && e.Document == ed.Doc).ToList();
            i.Members = rest;
            // The group is dropped once no members remain.
            if (rest.Count > 0)
            {
                Regroup(ed, i.GroupName, i.Type, rest);
            }
            else
            {
                DropGroup(ed, i.GroupName);
            }
            return rm.Count;
        }

        public static void Ungroup(CadEditor ed, Inst i)
        {
            // Removes the group and the tags; the entities themselves remain.
            DropGroup(ed, i.GroupName);
            var live = i.Members.Where(e => e.Document == ed.Doc).ToList();
            if (live.Count > 0)
            {
                ed.EditProps(live, e => Kx.Remove(e, App), "Rã " + Kind(i.Detail) + " " + i.Type);
            }
        }

        /// <summary>Dựng lại mọi bản cùng kiểu theo bản nguồn; trả về số bản đã cập nhật.</summary>
        public static int Update(CadEditor ed, Inst src, out string? note)
        {
            note = null;
            var doc = ed.Doc;
            int done = 0;
            var skipped = new List<string>();
            // Only source members still in the document are copied; with none, nothing is touched.
            var srcMembers = src.Members.Where(e => e.Document == doc).ToList();
            if (srcMembers.Count == 0)
            {
                note = "Bản nguồn không còn thành viên";
                return 0;
            }

            // ToList takes a snapshot before deleting and copying, which change the document's
            // entities.
            foreach (var g in All(doc).Where(i => i.Type == src.Type && i.Detail == src.Detail && i.Id != src.Id).ToList())
            {
                // Taken before the old members are deleted, because Space is derived from their
                // owners.
                var space = g.Space ?? doc.ModelSpace;
                DropGroup(ed, g.GroupName);
                var old = g.Members.Where(e => e.Document == doc).ToList();
                if (old.Count > 0)
                {
                    ed.Delete(old);
                }

                var copies = ed.CopyXform(srcMembers, new[] { Between(src, g.X, g.Y, g.A) },
                    "Cập nhật " + Kind(src.Detail) + " " + src.Type, space);
                // The old members and the group are already gone at this point; the id and the
                // editor's note are recorded.
                if (copies.Count == 0)
                {
                    skipped.Add(g.Id + ": " + ed.LastNote);
                    continue;
                }

                foreach (var e in copies)
                {
                    // Copies keep the instance's own id, base and angle, so its identity survives
                    // the rebuild.
                    Tag(e, g.Type, g.Id, g.X, g.Y, g.A, g.Detail);
                }
                Regroup(ed, g.GroupName, g.Type, copies);
                done++;
            }

            // The note lists skipped ids with their reasons, or stays null when every instance was
            // rebuilt.
            note = skipped.Count > 0 ? "bỏ: " + string.Join("; ", skipped) : null;
            return done;
        }
    }
}
