/*
 * Runs as an interactive command that yields one prompt at a time and reads each answer from c.R.
 * It first fixes a target elevation z in one of three ways: from S, an absolute number; from L, a
 * level's height plus an offset; or from the top or bottom face of a picked reference component.
 * It then loops, aligning the chosen face of each picked component to z until Enter. K locks the
 * most recent alignment to the reference component or level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>CANCAO — căn mặt trên / dưới của tường, cửa, lỗ mở theo cao độ của cấu kiện tham chiếu,
        /// theo sàn một tầng (L) hoặc theo số tuyệt đối (S); K khóa lần căn vừa rồi (KtAlignZ).</summary>
        static IEnumerable<Ask> KtAlignZCmd(ScriptCtx c)
        {
            // Returns null to accept a pick, otherwise the message to show; the same filter guards
            // both the reference pick and every target pick.
            Func<Entity, string> zOk = e => KtAlignZ.Supports(c.Doc, KtAlign.Owner(c.Doc, e)) ? null : "chỉ căn được tường, cửa, cửa sổ, lỗ mở";
            yield return c.Pick("CĂN CAO ĐỘ: chọn cấu kiện tham chiếu (tường, cửa, lỗ mở) [S cao độ tuyệt đối / L sàn tầng]", zOk, "S L");
            // A key answer such as S or L continues here; only an empty answer with no key ends
            // the command.
            if (c.R.None && c.R.Key == null) yield break;
            var lv = KtAlignZ.Levels(c.Doc);
            Entity refE = null; int rk = 1; string level = null; double z, off = 0;
            if (c.R.Is("S"))
            {
                yield return c.Number("cao độ tuyệt đối (mm)");
                if (c.R.None) yield break;
                z = c.R.Num;
            }
            else if (c.R.Is("L"))
            {
                if (lv.Count == 0) { c.Note("Bản vẽ chưa khai báo tầng."); yield break; }
                yield return c.Text("tên tầng (" + string.Join(", ", lv.Select(v => v.Name)) + ")", lv[0].Name, true);
                level = (c.R.Text ?? "").Trim();
                // LevelZ returns NaN for an unknown level name, so the command stops before any
                // offset is asked.
                if (double.IsNaN(KtAlignZ.LevelZ(lv, level))) { c.Note("Không có tầng \"" + level + "\"."); yield break; }
                yield return c.Number("cao độ trên sàn " + level + " (mm)", 0);
                // An empty answer gives offset 0; for a level at 3000, entering 250 gives z =
                // 3250.
                off = c.R.None ? 0 : c.R.Num;
                z = KtAlignZ.LevelZ(lv, level) + off;
            }
            else
            {
                refE = KtAlign.Owner(c.Doc, c.R.Ent);
                if (refE == null) yield break;
                yield return c.Key("mặt tham chiếu [T đỉnh / B đáy]", "T B", "T");
                // Any answer other than B, including the default T, selects the top face (1).
                rk = c.R.Is("B") ? 0 : 1;
                z = KtAlignZ.Z(c.Doc, lv, refE, rk);
                if (double.IsNaN(z)) { c.Note("Không tính được cao độ của " + KtAlignZ.FaceName(refE, rk) + "."); yield break; }
            }
            c.Note("Cao độ tham chiếu: " + ScriptCtx.F(Math.Round(z, 1)) + " mm.");
            Entity lastE = null; int lastK = 1; int done = 0;
            while (true)
            {
                yield return c.Pick("chọn cấu kiện cần căn theo cao độ " + ScriptCtx.F(Math.Round(z, 1)) + (refE != null || level != null ? " [K khóa lần căn vừa rồi]" : "") + " (Enter = xong)", zOk, "K");
                if (c.R.None && c.R.Key == null) break;
                if (c.R.Is("K"))
                {
                    // A last target that no longer belongs to a document cannot be locked.
                    if (lastE == null || lastE.Document == null) { c.Note("Chưa có lần căn nào để khóa."); continue; }
                    if (refE == null && level == null) { c.Note("Cao độ tuyệt đối (S) không khóa được — chọn cấu kiện hoặc sàn tầng làm tham chiếu."); continue; }
                    // The offset is passed only for level locks; a component reference locks with
                    // 0.
                    KtAlignZ.Lock(c.Ed, refE, rk, level, lastE, lastK, level != null ? off : 0);
                    c.Note("Đã khóa cao độ: " + KtAlignZ.FaceName(lastE, lastK) + " theo " + (level != null ? "sàn " + level : KtAlignZ.FaceName(refE, rk)) + " (MOKHOA để bỏ).");
                    // Clearing lastE stops the same alignment from being locked twice.
                    lastE = null;
                    continue;
                }
                var tgt = KtAlign.Owner(c.Doc, c.R.Ent);
                // Picking the reference component itself is ignored, as its face defines z.
                if (tgt == null || ReferenceEquals(tgt, refE)) continue;
                yield return c.Key("mặt cần căn của " + KtAlignZ.FaceName(tgt, 1).Replace("đỉnh ", "") + " [T đỉnh / B đáy]", "T B", "T");
                int tk = c.R.Is("B") ? 0 : 1;
                var err = KtAlignZ.SetZ(c.Ed, KtAlignZ.Levels(c.Doc), tgt, tk, z);
                if (err != null) { c.Note(err); continue; }
                // Only successful alignments become lockable and are counted.
                lastE = tgt; lastK = tk; done++;
                c.Note("Đã căn " + KtAlignZ.FaceName(tgt, tk) + " tới cao độ " + ScriptCtx.F(Math.Round(z, 1)) + " mm.");
            }
            if (done > 0) c.Note("Đã căn cao độ " + done + " cấu kiện.");
        }
    }
}
