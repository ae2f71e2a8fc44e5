/*
 * Merges a user's local copy of a shared central drawing back into the central file while holding
 * a sync lock, then saves the merged result as the user's new local copy. The central's sync log
 * lists the handles other users modified or deleted since this copy's base version. Local changes
 * on those handles are reported as conflicts and, unless takeMine is set, are left out. Inside one
 * editor transaction, the code merges project data and layers, deletes and replaces entities,
 * replays layout renames and deletions, pastes changed entities per space, relinks viewport and
 * hatch boundaries, and replaces changed block bodies. If anything changed, the central is written
 * through a temp file and a new log version is appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>Core ghép đồng bộ. takeMine=true = nằng nặc dùng bản của mình khi xung đột.</summary>
        static TeamSyncResult TeamSyncCore(CadEditor led, string localPath, bool takeMine, Progress.Scope ps)
        {
            // R gathers everything reported to the caller; on each early return only R.Error is
            // set and the central file is not written.
            var R = new TeamSyncResult();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var local = led.Doc;
            // Info reads the team metadata stored on the local drawing; null means the drawing
            // carries no such metadata and cannot be synced.
            var info = KtTeam.Info(local);
            if (info == null) { R.Error = "Bản vẽ không phải bản sao cục bộ của tệp trung tâm (TTTAO / TTBANSAO trước)."; return R; }
            // Stale is set on this info at the end of a successful sync, so a second sync from the
            // same document is refused until the saved copy is reopened.
            if (info.Stale) { R.Error = "Bản sao này đã đồng bộ — mở lại " + (info.Reopen ?? "tệp bản sao") + " rồi làm tiếp."; return R; }
            // The message adds the stored path only when it differs from the resolved central
            // path; the return happens on the next line.
            if (!System.IO.File.Exists(info.Central)) R.Error = "Không tới được tệp trung tâm " + info.Central + (info.Stored != info.Central ? " (lưu là " + info.Stored + ")" : "") + " (thư mục chung chưa kết nối? máy Windows / Mac khác đường dẫn: gõ ANHXA để ánh xạ).";
            if (R.Error != null) return R;
            // The lock spans the merge, the save and the log append, and is released when the
            // using block exits. A null lock means another user holds it, reported through lockBy.
            using (var syncLock = KtTeam.Lock(info.Central, info.User, out string lockBy))
            {
                if (syncLock == null) { R.Error = (lockBy ?? "người khác") + " đang đồng bộ — thử lại sau ít phút."; return R; }
                var log = KtTeam.ReadLog(info.Central);
                // The current version is the highest logged version, or 0 for an empty log; a sync
                // that changes the central writes curVer + 1.
                int curVer = log.Count == 0 ? 0 : log.Max(e => e.Ver);
                // Central was restored from backup after my copy was taken: a plain merge would RE-ADD work the team
                // discarded. Refuse; the user makes a fresh copy instead.
                var restored = KtTeam.RestoredAfter(log, info.BaseVer);
                // The restore entry's note is expected to start with the restore marker, and the
                // rest of the note is shown to the user.
                if (restored != null) { R.Error = "Tệp trung tâm đã được " + restored.User + " KHÔI PHỤC về bản cũ (" + restored.Note.Substring("#KHOIPHUC ".Length) + ", phiên bản " + restored.Ver + ") sau khi anh lấy bản sao — thay đổi chưa gửi không ghép được: TTBANSAO tạo bản sao mới (giữ tệp này để đối chiếu / chép lại phần cần)."; return R; }
                // Only entries after this copy's base version and by other users count as team
                // changes, so my own earlier syncs are never conflicts.
                var others = log.Where(e => e.Ver > info.BaseVer && e.User != info.User).ToList();
                // tMod and tDel are used for conflict detection here and for the layout-delete
                // check further down.
                var tMod = new HashSet<ulong>(others.SelectMany(e => e.M)); var tDel = new HashSet<ulong>(others.SelectMany(e => e.D));
                KtTeam.Changes(local, out var myMod, out var myAdd, out var myDel, out var myBlocks);
                var conflictHandles = myMod.Concat(myDel).Where(h => tMod.Contains(h) || tDel.Contains(h)).Distinct().ToList();
                foreach (var h in conflictHandles) R.Conflicts.Add(h.ToString("X") + " " + Who(local, h) + " — " + string.Join(", ", others.Where(e => e.M.Contains(h) || e.D.Contains(h)).Select(e => e.User).Distinct()) + " cũng sửa");
                // Without takeMine, conflicting handles are dropped from my changes so the
                // central's state wins; with takeMine they stay and overwrite it.
                if (!takeMine) { myMod = myMod.Except(conflictHandles).ToList(); myDel = myDel.Except(conflictHandles).ToList(); }
                ps.Phase("Đọc tệp trung tâm", 0.02, 0.30);
                CadDocument central;
                { var _pr = Progress.HookAcad(s => s == "read" ? new double[] {0.0, 0.8} : s == "build" ? new double[] {0.8, 1.0} : null);
                  try { central = DalmerixCad.Open(info.Central); } finally { DalmerixProgress.Step = _pr; } }
                // Registering the central as host for external references is best effort, and any
                // failure is ignored.
                try { XrefCache.SetHost(central, info.Central); } catch { }
                ps.Phase("Ghép thay đổi của " + info.User, 0.30, 0.55);
                // nextH is the central's next free handle before any edit. Handles at or above it
                // were created by this merge and are kept out of the logged modified set.
                var nextH = KtTeam.NextHandle(central);
                // Entities touched by the merge edits, collected after each editor step.
                HashSet<Entity> touchedAll = null;
                var ed = new CadEditor(central, CadScene.From(central, Path.GetFileNameWithoutExtension(info.Central)))
                {
                    // After every editor step the link automation runs and touchedAll is replaced
                    // by the editor's current touched set; the final set feeds the log entry.
                    AfterStep = (e, t) => { KtLinkAuto.Run(e, t); touchedAll = e.OpenTouchedNow(); }
                };
                // This snapshot of the central's project lines is compared later with the merged
                // lines, both to count new keys and to detect a grid change.
                var centralLinesBefore = KcCad.RawLines(central);
                var projLines = centralLinesBefore;
                var createdHandles = new List<ulong>(); bool projChanged = false, layersChanged = false;
                // All edits below form one editor transaction that is ended in the finally block;
                // a rejection shows up afterwards through ed.Rejected.
                ed.Begin("Đồng bộ " + info.User);
                // Pin and model-visibility automation are suspended during the merge, and their
                // previous values are restored on every exit path.
                bool _prevP = KtPin.Suspend, _prevV = KtModelVis.Suspend; KtPin.Suspend = true; KtModelVis.Suspend = true;
                try
                {
                    // 1) project data (merged at key level) and layers (three-way merge; only rows that differ from the
                    //    central's are applied).
                    var conflictProj = new List<string>();
                    // This is a three-way merge of project key lines: the copy's base, my lines,
                    // and the central's lines. Keys changed on both sides are added to
                    // conflictProj.
                    projLines = KtTeam.MergeProject(KtTeam.BaseProject(local), KcCad.RawLines(local), centralLinesBefore, takeMine, conflictProj, out projChanged);
                    // ProjKeys counts merged lines that were not present on the central before the
                    // merge.
                    if (projChanged) { KcCad.Save(ed, TorvoLia.Project.Parse(projLines)); R.ProjKeys = projLines.Except(centralLinesBefore).Count(); }
                    foreach (var k in conflictProj) R.Conflicts.Add("dữ liệu dự án \"" + k + "\" — cả hai cùng sửa");
                    var conflictLayer = new List<string>();
                    var layerLines = KtTeam.Merge3(KtTeam.BaseLayers(local), local.Layers.Select(KtTeam.LayerLine).ToList(), central.Layers.Select(KtTeam.LayerLine).ToList(), KtTeam.LayerKey, takeMine, conflictLayer, out layersChanged);
                    if (layersChanged)
                    {
                        // The central's layer lines are keyed by name, case-insensitively, so only
                        // layers that are missing or differ from the merged line get applied and
                        // counted.
                        var curByKey = central.Layers.ToDictionary(l => l.Name, KtTeam.LayerLine, StringComparer.OrdinalIgnoreCase);
                        foreach (var ln in layerLines)
                        {
                            string key = KtTeam.LayerKey(ln);
                            if (!curByKey.TryGetValue(key, out var curLn) || curLn != ln) { KtTeam.ApplyLayer(central, ln); R.Layers++; }
                        }
                    }
                    foreach (var k in conflictLayer) R.Conflicts.Add("lớp \"" + k + "\" — cả hai cùng sửa");
                    // 2) entities deleted here AND not already deleted over there (unless they changed there: then the conflict list had it)
                    var toDel = new List<Entity>();
                    // A deletion applies only to an entity that still exists in the central
                    // document and is not derived. Its handle goes into createdHandles, which is
                    // logged as the deleted set.
                    foreach (var h in myDel)
                        if (central.TryGetCadObject<CadObject>(h, out var o) && o is Entity e && e.Document == central && !KtTeam.Derived(e)) { toDel.Add(e); createdHandles.Add(h); R.Del++; }
                    foreach (var h in myMod)   // entities modified here are replaced: remove the central's version, never a paper space's own viewport
                        if (central.TryGetCadObject<CadObject>(h, out var o2) && o2 is Entity e2 && e2.Document == central)
                        {
                            // A paper space's first viewport is the layout's own viewport and is
                            // never removed; step 3 skips it too.
                            if (e2 is Viewport vp && e2.Owner is BlockRecord owner && owner.Viewports.FirstOrDefault() == vp) continue;
                            toDel.Add(e2);
                        }
                    // Old versions are removed before anything is pasted, so a modified entity and
                    // its replacement never coexist.
                    if (toDel.Count > 0) ed.Delete(toDel);
                    // 2b) named layouts: rename on the central (skip on a divergent rename unless takeMine),
                    //     delete when removed here and untouched over there.
                    KtTeam.LayoutChanges(local, out var lRen, out var lGone);
                    // Each rename is a tuple of the layout handle, its name at the copy's base,
                    // and my new name.
                    foreach (var rn in lRen)   // (handle, oldName, newName)
                    {
                        var lo = central.TryGetCadObject<CadObject>(rn.Item1, out var ro) ? ro as Layout : null;
                        // A renamed layout that is gone from the central, or has no block, is only
                        // noted.
                        if (lo == null || lo.AssociatedBlock == null) { R.Notes.Add($"Layout \"{rn.Item2}\" (đổi tên thành \"{rn.Item3}\") không còn trên trung tâm"); continue; }
                        // If the central's name no longer matches the base name, someone else
                        // renamed it. That is a conflict unless takeMine is set, in which case my
                        // name is applied.
                        if (!string.Equals(lo.Name, rn.Item2, StringComparison.OrdinalIgnoreCase) && !takeMine)
                        { R.Conflicts.Add($"Layout \"{rn.Item2}\" — người khác đã đổi tên thành \"{lo.Name}\", anh đổi thành \"{rn.Item3}\""); continue; }
                        // Rename returns a reason when it refuses and null on success.
                        var why = LayoutOps.Rename(ed, lo, rn.Item3);
                        if (why != null) R.Notes.Add($"không đổi tên Layout \"{lo.Name}\" → \"{rn.Item3}\" trên trung tâm: {why}");
                        else { R.LayoutsRenamed++; R.Notes.Add($"Layout \"{rn.Item2}\" đổi tên thành \"{rn.Item3}\""); }
                    }
                    foreach (var gn in lGone)   // (handle, name)
                    {
                        var lo = central.TryGetCadObject<CadObject>(gn.Key, out var ro) ? ro as Layout : null;
                        // Only existing paper-space layouts are deleted; anything else is skipped
                        // without a note.
                        if (lo == null || lo.AssociatedBlock == null || !lo.IsPaperSpace) continue;
                        // This counts entities on the layout that were added on the central after
                        // the copy (handle at or above the base seed) or that others modified. For
                        // example, two new notes plus one edited line give 3, which keeps the
                        // layout unless takeMine is set.
                        int before = lo.AssociatedBlock.Entities.Count(e => !KtTeam.Derived(e) && (e.Handle >= info.BaseSeed || tMod.Contains(e.Handle)));   // model edits over there
                        if (before > 0 && !takeMine) { R.Conflicts.Add($"Layout \"{lo.Name}\" — anh xóa, người khác đã thêm / sửa {before} đối tượng trên đó (giữ Layout)"); continue; }
                        // The name is captured before Delete so the note can still show it.
                        var nm = lo.Name; var why = LayoutOps.Delete(ed, lo);
                        if (why != null) R.Notes.Add($"không xóa Layout \"{nm}\" trên trung tâm: {why}");
                        else { R.LayoutsDeleted++; R.Notes.Add($"Layout \"{nm}\" đã xóa trên trung tâm"); }
                    }
                    // 3) entities modified or added here, grouped by space (model or layout name)
                    var modSet = new HashSet<ulong>(myMod.Concat(myAdd));
                    // modOnly separates modifications from additions when the pasted results are
                    // counted.
                    var modOnly = new HashSet<ulong>(myMod);
                    // Entities to paste are grouped by space. The key is the layout name, or the
                    // empty string for model space.
                    var changedBySpace = new Dictionary<string, List<Entity>>();              // "" = model
                    var spaceRecordByName = new Dictionary<string, Layout>();
                    var newLayouts = new HashSet<string>();                     // genuinely created paper spaces (name not yet on the central)
                    // Only model space and block records that own a layout are treated as spaces;
                    // other block records are block definitions and are handled at the end.
                    foreach (var br in local.BlockRecords)
                    {
                        bool isModel = br == local.ModelSpace;
                        var lay = isModel ? null : local.Layouts.FirstOrDefault(l => l.AssociatedBlock == br);
                        if (!isModel && lay == null) continue;
                        var paperVp = isModel ? null : br.Viewports.FirstOrDefault();   // the paper space's own viewport
                        string key = isModel ? "" : lay!.Name;                          // spaces are matched by layout name
                        // A layout created after the copy whose name is absent on the central is
                        // copied whole, minus its own viewport, instead of only its changed
                        // entities.
                        if (!isModel && lay!.Handle >= info.BaseSeed && LayoutOps.ByName(central, lay.Name) == null)
                        { changedBySpace[key] = br.Entities.Where(e => !ReferenceEquals(e, paperVp)).ToList(); spaceRecordByName[key] = lay; newLayouts.Add(key); continue; }   // whole new layout
                        foreach (var e in br.Entities)
                            if (modSet.Contains(e.Handle) && !ReferenceEquals(e, paperVp)) { if (!changedBySpace.TryGetValue(key, out var lst)) { changedBySpace[key] = lst = new List<Entity>(); spaceRecordByName[key] = lay!; } lst.Add(e); }
                    }
                    // This map goes from a local handle to the central entity that now stands for
                    // it. Boundary relinking looks here first, so pasted copies take precedence
                    // over same-handle central entities.
                    var byLocalHandle = new Dictionary<ulong, Entity>();
                    var hatchLinks = new List<KeyValuePair<Hatch, Hatch>>();
                    var vpPairs = new List<KeyValuePair<Viewport, Viewport>>();
                    foreach (var kv in changedBySpace)
                    {
                        BlockRecord sp;
                        if (kv.Key == "") sp = central.ModelSpace;
                        else
                        {
                            var lo = LayoutOps.ByName(central, kv.Key);
                            // If the name is gone on the central but the layout existed at base,
                            // it is looked up by handle. A layout renamed on the central then
                            // still receives my edits.
                            if (lo == null && !newLayouts.Contains(kv.Key) && spaceRecordByName[kv.Key] != null && spaceRecordByName[kv.Key].Handle < info.BaseSeed
                                && central.TryGetCadObject<CadObject>(spaceRecordByName[kv.Key].Handle, out var cross) && cross is Layout cl && cl.IsPaperSpace && cl.AssociatedBlock != null)
                                lo = cl;   // original layout renamed on the central: its edits land there, under the new name
                            // Edits on a layout deleted on the central stay only in the copy and
                            // are counted as skipped.
                            if (lo == null && !newLayouts.Contains(kv.Key)) { R.Notes.Add($"Layout \"{kv.Key}\" đã bị xóa trên trung tâm — {kv.Value.Count} đối tượng sửa trên đó giữ ở bản sao"); R.Skipped += kv.Value.Count; continue; }
                            if (lo == null)   // new layout created here: recreate it on the central
                            {
                                // The new layout is created without entities or viewports; its
                                // content is pasted below like any other space.
                                try { lo = LayoutWriter.CreateLike(ed, kv.Key, spaceRecordByName[kv.Key], new List<Entity>(), new List<Viewport>(), true); R.NewLayouts++; R.Notes.Add($"Layout mới \"{kv.Key}\" — đã tạo trên trung tâm"); }
                                catch (Exception ex) { R.Notes.Add($"Layout mới ({kv.Key}) không tạo được trên trung tâm: {ex.Message} — {kv.Value.Count} đối tượng giữ ở bản sao"); R.Skipped += kv.Value.Count; continue; }
                            }
                            sp = lo!.AssociatedBlock;
                        }
                        // Paste and AddEntities work on the editor's current space, so it is set
                        // for each group and reset to model space after all groups.
                        ed.SetSpace(sp);
                        var all = kv.Value;
                        // Viewports are detached and added on their own; everything else is pasted.
                        var vps = all.OfType<Viewport>().ToList();
                        var ents = all.Where(e => !(e is Viewport)).ToList();
                        if (ents.Count > 0)
                        {
                            var hatchFix = new List<KeyValuePair<Entity, ulong>>();       // paste assigns distinct temp handles
                            var handleMap = new Dictionary<ulong, ulong>();
                            // ClipOf packages the local entities for pasting; ph receives, in
                            // order, the local handle of each pasted entity.
                            var cd = ClipOf(local, ents, out _);
                            var ph = new List<ulong>();
                            var pasted = ed.Paste(cd.Ents, cd.Handles, 0, 0, i => DynPaste(central, cd, i, 0, 0), true, ph);
                            // Entities the paste did not produce count as skipped; for example,
                            // sending 10 and getting 9 back adds 1.
                            R.Skipped += ents.Count - pasted.Count;
                            for (int i = 0; i < pasted.Count; i++)      // handles the entities HAD in the local model
                            {
                                // A missing ph entry gives 0, and that entity is counted as added.
                                ulong oldH = i < ph.Count ? ph[i] : 0;
                                // A modified entity must keep its original handle so other users'
                                // logs still match it. If the paste assigned a new handle, the
                                // original is forced back and references among the pasted entities
                                // are remapped from the temporary handle to the original.
                                if (modOnly.Contains(oldH)) { R.Mod++; if (pasted[i].Handle != oldH) { handleMap[pasted[i].Handle] = oldH; hatchFix.Add(new KeyValuePair<Entity, ulong>(pasted[i], oldH)); } }
                                else R.Add++;
                                if (oldH != 0) byLocalHandle[oldH] = pasted[i];
                                // pasted hatches get their boundary links back below
                                if (pasted[i] is Hatch pastedHatch && oldH != 0 && local.TryGetCadObject<CadObject>(oldH, out var os) && os is Hatch o)
                                    hatchLinks.Add(new KeyValuePair<Hatch, Hatch>(o, pastedHatch));
                            }
                            // Handles are forced once per space, after all temporary handles in
                            // that space are known.
                            if (hatchFix.Count > 0) { ed.ForceHandles(hatchFix); CadEditor.RemapHandles(pasted, handleMap); }
                        }
                        if (vps.Count > 0)
                        {
                            var placed = new List<Entity>();
                            var vpAdded = new List<KeyValuePair<Viewport, Viewport>>();
                            foreach (var vp in vps)
                            {
                                // Each viewport is a detached copy, and its layer is resolved on
                                // the central by name, falling back to layer "0".
                                var cl = (Viewport)CadEditor.Detach(vp);
                                cl.Layer = KtWalls.EnsureLayer(central, vp.Layer != null ? vp.Layer.Name : "0");
                                var froz = cl.FrozenLayers.Select(x => x.Name).ToList();
                                cl.FrozenLayers.Clear();
                                // Frozen layers are swapped for the central's layer objects by
                                // name; names missing on the central are dropped.
                                foreach (var n in froz) if (central.Layers.TryGetValue(n, out var l)) cl.FrozenLayers.Add(l);
                                // the boundary belongs to the local drawing — relinked below
                                cl.Boundary = null;
                                placed.Add(cl);
                                vpAdded.Add(new KeyValuePair<Viewport, Viewport>(vp, cl));
                            }
                            ed.AddEntities(placed, "Khung nhìn");
                            {
                                var kindBinds = new List<KeyValuePair<Entity, ulong>>();
                                foreach (var pair in vpAdded)
                                {
                                    // As with pasted entities, a modified viewport gets its
                                    // original handle back, while an added one keeps the handle
                                    // AddEntities gave it.
                                    if (modOnly.Contains(pair.Key.Handle)) { R.Mod++; if (pair.Value.Handle != pair.Key.Handle) kindBinds.Add(new KeyValuePair<Entity, ulong>(pair.Value, pair.Key.Handle)); }
                                    else R.Add++;
                                    byLocalHandle[pair.Key.Handle] = pair.Value;
                                    R.Viewports++;
                                }
                                if (kindBinds.Count > 0) ed.ForceHandles(kindBinds);
                                // Pairs from all spaces are collected so boundaries link only once
                                // every space is in place.
                                vpPairs.AddRange(vpAdded);
                            }
                        }
                    }
                    // viewport boundary links → the live central ones (originals or pasted, in whatever layout they landed)
                    foreach (var vv in vpPairs)
                    {
                        if (vv.Key.Boundary != null)
                        {
                            // The pasted copy of the local boundary is preferred; failing that,
                            // the central entity with the same handle is used.
                            if (!byLocalHandle.TryGetValue(vv.Key.Boundary.Handle, out var loc) && central.TryGetCadObject<CadObject>(vv.Key.Boundary.Handle, out var cb)) loc = cb as Entity;
                            if (loc != null && loc.Document == central) vv.Value.Boundary = loc;
                            else vv.Value.Status &= ~ViewportStatusFlags.NonRectangularClipping;   // fall back to a rectangular clip
                        }
                    }
                    // Associative hatches: point the pasted hatch's boundary paths at the central's entities and re-add its reactors.
                    foreach (var hp in hatchLinks)
                    {
                        var hatchLocal = hp.Key;                             // the hatch in the local drawing
                        var hatch = hp.Value;                                // the pasted hatch on the central
                        // Only associative hatches with the same path count on both sides are
                        // relinked.
                        if (!hatchLocal.IsAssociative || hatchLocal.Paths.Count != hatch.Paths.Count) continue;
                        // A hatch whose paths carry no boundary entities has nothing to relink and
                        // is skipped.
                        if (hatchLocal.Paths.All(q => q.Entities.Count == 0)) continue;
                        var boundaries = new List<List<Entity>>();
                        bool linked = true;
                        foreach (var path in hatchLocal.Paths)
                        {
                            var row = new List<Entity>();
                            for (int i = 0; i < path.Entities.Count; i++)
                            {
                                Entity? cloned = path.Entities[i];
                                if (!byLocalHandle.TryGetValue(cloned.Handle, out var loc) && central.TryGetCadObject<CadObject>(cloned.Handle, out var co)) loc = co as Entity;
                                // Every boundary must resolve to a central entity of the same
                                // type; one failure leaves the whole hatch unlinked rather than
                                // partly linked.
                                if (loc == null || loc.Document != central || loc.GetType() != cloned.GetType()) { linked = false; break; }
                                row.Add(loc);
                            }
                            if (!linked) break;
                            boundaries.Add(row);
                        }
                        if (!linked) continue;
                        for (int i = 0; i < boundaries.Count; i++) hatch.Paths[i].Entities = boundaries[i];
                        hatch.IsAssociative = true;
                        // Each distinct boundary gets the hatch as a reactor once, restoring the
                        // associative link.
                        foreach (var b in boundaries.SelectMany(x => x).Distinct())
                            if (!b.Reactors.Contains(hatch)) b.AddReactor(hatch);
                        R.HatchLinks++;
                    }
                    ed.SetSpace(central.ModelSpace);
                    // block definitions changed here: replace the whole body on the central (its entities belong to the block record)
                    foreach (var bn in myBlocks.Distinct())
                    {
                        // A changed block is replaced only when its name exists in both drawings;
                        // others are skipped silently.
                        if (!local.BlockRecords.TryGetValue(bn, out var bl) || !central.BlockRecords.TryGetValue(bn, out var bc)) continue;
                        // The central body is cleared and my body pasted in its place, so other
                        // users' edits to the same block are overwritten.
                        ed.SetSpace(bc); var old = bc.Entities.ToList(); if (old.Count > 0) ed.Delete(old);
                        var cd = ClipOf(local, bl.Entities.ToList(), out _);
                        ed.Paste(cd.Ents, cd.Handles, 0, 0, i => DynPaste(central, cd, i, 0, 0), true, null);
                        R.Blocks++; ed.SetSpace(central.ModelSpace);
                    }
                    // GridSig compares the grid part of the project lines before and after; any
                    // difference regenerates the grid on every storey from the merged project.
                    if (GridSig(centralLinesBefore) != GridSig(projLines))   // shared grid changed by the merge: redraw it on every storey
                    { var updated = KcCad.Open(ed); KtDatum.RegenGrid(ed, updated, KtDatum.LoadGrid(updated), KtDatum.GridStoreys(central)); R.Notes.Add("lưới trục chung đổi — đã vẽ lại mọi tầng"); }
                    ps.Phase("Vẽ lại mặt cắt / bảng / nền điện nước theo mô hình đã ghép", 0.55, 0.80);
                }
                catch (OperationCanceledException) { KtPin.Suspend = _prevP; KtModelVis.Suspend = _prevV; throw; }
                finally { if (ed.IsOpen && !ps.Cancelled) try { ed.End(); } finally { KtPin.Suspend = _prevP; KtModelVis.Suspend = _prevV; } else { KtPin.Suspend = _prevP; KtModelVis.Suspend = _prevV; } }
                ps.CanCancel = false;  // everything after End() is a finish operation — ride it out
                ps.Phase("Ghi tệp trung tâm", 0.80, 0.93);
                // On rejection, the central file is not written and the method returns with the
                // editor's note.
                if (ed.Rejected > 0) { R.Error = "Đồng bộ bị trả lại (trung tâm không đổi): " + ed.AutoNote; return R; }
                if (!string.IsNullOrEmpty(ed.AutoNote)) R.Notes.Add(ed.AutoNote);
                // The central counts as changed when any of these counters is nonzero or project
                // data merged. Conflicts alone give false, so no new version is written.
                bool centralChanged = R.Mod + R.Add + R.Del + R.Blocks + R.Layers + R.NewLayouts + R.LayoutsRenamed + R.LayoutsDeleted > 0 || projChanged;
                int newVer = centralChanged ? curVer + 1 : curVer;
                if (centralChanged)
                {
                    // Logged handles are non-derived touched entities still in the central that
                    // existed before the merge (below nextH); later syncs use them for conflict
                    // detection.
                    var bounds = new List<ulong>();
                    if (touchedAll != null)
                        foreach (var e in touchedAll)
                            if (!KtTeam.Derived(e) && e.Document == central && e.Handle != 0 && e.Handle < nextH) bounds.Add(e.Handle);
                    // save the central file under the lock, through a temp path
                    KtTeam.XSet(central, "LORLEFEN_TEAM_CENTRAL", new[] { "1" });
                    // The file is saved to a temp path first and then copied over the central. The
                    // previous central is backed up as curVer before the copy, and a failed backup
                    // only adds a note.
                    string tmp = info.Central + ".dongbo.tmp.dwg";
                    DalmerixCad.Save(central, tmp);
                    try { KtTeam.Backup(info.Central, curVer); } catch (Exception ex) { R.Notes.Add("không lưu được bản trung tâm cũ: " + ex.Message); }
                    File.Copy(tmp, info.Central, true);
                    try { File.Delete(tmp); } catch { }
                    // The log entry records my touched handles as M, the deleted handles as D and
                    // the added count as A; the time is formatted invariantly to the minute.
                    KtTeam.AppendLog(info.Central, new TeamLogEntry { Ver = newVer, Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), User = info.User, M = bounds.Distinct().OrderBy(h => h).ToList(), D = createdHandles, A = R.Add, Note = R.Mod + " sửa, " + R.Add + " thêm, " + R.Del + " xóa" + (R.Conflicts.Count > 0 ? ", " + R.Conflicts.Count + " xung đột" : "") });
                }
                // This runs whether or not the central changed.
                KtTeam.RelinquishAll(info.Central, info.User);
                ps.Phase("Ghi bản sao", 0.93, 1.0);
                // the merged central becomes my new local copy
                KtTeam.MakeLocal(central, string.IsNullOrEmpty(info.Stored) ? info.Central : info.Stored, info.User, newVer);
                // The view state is carried over from the old local copy, so each user keeps their
                // own.
                var vsRaw = KtTeam.XGet(local, "LORLEFEN_VIEWSTATE");          // view state stays the user's own
                if (vsRaw != null) KtTeam.XSet(central, "LORLEFEN_VIEWSTATE", vsRaw);
                // The merged document is saved as the local file at localPath.
                DalmerixCad.Save(central, localPath);
                // Marking the old info stale, with the path to reopen, makes the check at the top
                // refuse another sync from this document.
                info.Stale = true; info.Reopen = localPath;
                R.Merged = central; R.Ver = newVer; R.Ms = sw.Elapsed.TotalMilliseconds;
                return R;
            }
        }
    }
}
