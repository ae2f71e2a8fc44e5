/*
 * Registers a set of drawing commands under short names, and implements the text-editing ones as
 * iterator coroutines. Each command yields an Ask (a selection, pick, point, number, text or key
 * prompt), then reads the reply from c.R once execution resumes. It stops quietly when the reply
 * is None or empty. Edits to existing entities go through c.Ed.EditProps with an undo label, and
 * new entities go through AddText or AddEntities. Values remembered with c.Mem and c.SetMem, such
 * as text height "h" and angle "a", carry over as defaults between runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.IO;
using CSMath;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>
        /// Each Reg call passes a command name, a Vietnamese menu label, the name again and the
        /// handler. Commands that share a handler are bound with lambdas that fix an argument, such
        /// as the entity filter for the LAYALL variants or move versus copy for HATCHMOVE and
        /// HATCHCOPY.
        /// </summary>
        private static void RegVnLisp()
        {
            Reg("TEXTULINE", "GẠCH CHÂN CHỮ (%%U)", "TEXTULINE", TextULineCmd);
            Reg("TEXTCASESWAP", "ĐẢO CHỮ HOA / THƯỜNG", "TEXTCASESWAP", TextCaseSwapCmd);
            Reg("TEXTHT", "ĐỔI CAO NHIỀU CHỮ", "TEXTHT", TextHtCmd);
            Reg("TEXTHTMATCH", "CAO CHỮ THEO CHỮ CÓ SẴN", "TEXTHTMATCH", TextHtMatchCmd);
            Reg("TEXTMATCH", "NỘI DUNG CHỮ THEO CHỮ CÓ SẴN", "TEXTMATCH", TextMatchCmd);
            Reg("TEXTROT2P", "XOAY CHỮ THEO HAI ĐIỂM", "TEXTROT2P", TextRot2PCmd);
            Reg("TEXTQUICK", "VIẾT NHANH CHỮ", "TEXTQUICK", TextQuickCmd);
            Reg("TEXTARC", "CHỮ CONG THEO CUNG", "TEXTARC", TextArcCmd);
            Reg("TEXTINC", "CHÉP SỐ TĂNG DẦN", "TEXTINC", TextIncCmd);
            Reg("TEXTNEXT", "VIẾT DÒNG CHỮ TIẾP THEO", "TEXTNEXT", TextNextCmd);
            Reg("TEXTJOIN", "HÀN CHỮ", "TEXTJOIN", TextJoinCmd);
            Reg("TEXTCALC", "TÍNH TOÁN SỐ TRÊN CHỮ", "TEXTCALC", TextCalcCmd);
            Reg("TEXTSTYLEQ", "TẠO KIỂU CHỮ NHANH", "TEXTSTYLEQ", TextStyleQCmd);
            Reg("LAYALLMTEXT", "MỌI MTEXT VỀ MỘT LỚP", "LAYALLMTEXT", (ScriptCtx c) => LayAllCmd(c, (Entity e) => e is MText, "MTEXT"));
            Reg("LAYALLHATCH", "MỌI HATCH VỀ MỘT LỚP", "LAYALLHATCH", (ScriptCtx c) => LayAllCmd(c, (Entity e) => e is Hatch, "HATCH"));
            Reg("LAYALLDIM", "MỌI DIM VỀ MỘT LỚP", "LAYALLDIM", (ScriptCtx c) => LayAllCmd(c, (Entity e) => e is Dimension, "DIM"));
            Reg("LAYALLTEXT", "MỌI TEXT VỀ MỘT LỚP", "LAYALLTEXT", (ScriptCtx c) => LayAllCmd(c, (Entity e) => e is TextEntity && !(e is AttributeDefinition), "TEXT"));
            Reg("LAYERQUICK", "TẠO NHANH LỚP", "LAYERQUICK", LayerQuickCmd);
            Reg("HATCHMOVE", "DỜI HATCH SANG VÙNG KHÁC", "HATCHMOVE", (ScriptCtx c) => HatchToRegionCmd(c, true));
            Reg("HATCHCOPY", "CHÉP HATCH SANG VÙNG KHÁC", "HATCHCOPY", (ScriptCtx c) => HatchToRegionCmd(c, false));
            Reg("HATCHANG", "GÓC MẪU HATCH", "HATCHANG", (ScriptCtx c) => HatchPatCmd(c, true));
            Reg("HATCHSCL", "TỈ LỆ MẪU HATCH", "HATCHSCL", (ScriptCtx c) => HatchPatCmd(c, false));
            Reg("LINEHALF", "CHIA ĐÔI ĐƯỜNG", "LINEHALF", LineHalfCmd);
            Reg("MOVECENTER", "DỜI VÀO TÂM HÌNH CHỮ NHẬT", "MOVECENTER", MoveCenterCmd);
            Reg("JOINPLINE", "NỐI THÀNH PLINE", "JOINPLINE", JoinPlineCmd);
            Reg("OSNAPRESET", "BẬT LẠI TRUY BẮT ĐIỂM", "OSNAPRESET", (ScriptCtx c) => OsnapSet(c, 255, "các chế độ truy bắt điểm thường dùng"));
            Reg("BLOCKCOLOR", "ĐỔI MÀU BLOCK", "BLOCKCOLOR", BlockColorCmd);
            Reg("DIMEXTCUT", "CẮT CHÂN GIÓNG DIM BẰNG NHAU", "DIMEXTCUT", DimExtCutCmd);
            Reg("DIMLINEUP", "GIÓNG ĐƯỜNG DIM THẲNG HÀNG", "DIMLINEUP", DimLineUpCmd);
            Reg("OFFSET2", "OFFSET HAI BÊN", "OFFSET2", Offset2Cmd);
            Reg("PURGEALL", "QUÉT RÁC BẢN VẼ", "PURGEALL", PurgeAllCmd);
            Reg("SCALE1D", "TỈ LỆ MỘT PHƯƠNG", "SCALE1D", Scale1DCmd);
            Reg("PLWIDTH", "ĐỘ RỘNG PLINE", "PLWIDTH", PlWidthCmd);
            Reg("CIRCLERAD", "BÁN KÍNH NHIỀU ĐƯỜNG TRÒN", "CIRCLERAD", CircleRadCmd);
            Reg("COPYROT", "CHÉP VÀ XOAY", "COPYROT", CopyRotCmd);
            Reg("DIMLFACQ", "HỆ SỐ ĐO DIMLFAC", "DIMLFACQ", DimLfacCmd);
            Reg("TRIMFENCE", "TRIM THEO HÀNG RÀO", "TRIMFENCE", TrimFenceCmd);
            foreach (int d in new[] { 90, -90, 45, -45, 30, -30, 60, -60, 180, -180 })
            {
                // The loop value is copied into a double local so that each ROT lambda captures
                // its own angle. For example, d = -45 registers "ROT-45", which calls RotFixCmd(c,
                // -45.0).
                double ang = d;
                Reg("ROT" + d.ToString(CultureInfo.InvariantCulture), "XOAY " + d + "°", "ROT" + d.ToString(CultureInfo.InvariantCulture),
                    (ScriptCtx c) => RotFixCmd(c, ang));
            }
            Reg("ZOOMPQ", "ZOOM TRƯỚC", "ZOOMPQ", (ScriptCtx c) => ZoomQ(c, 'P'));
            Reg("ZOOMAQ", "ZOOM TẤT CẢ", "ZOOMAQ", (ScriptCtx c) => ZoomQ(c, 'A'));
            Reg("ZOOMWQ", "ZOOM CỬA SỔ", "ZOOMWQ", (ScriptCtx c) => ZoomQ(c, 'W'));
            Reg("ZOOMEQ", "ZOOM TOÀN BỘ", "ZOOMEQ", (ScriptCtx c) => ZoomQ(c, 'E'));
            Reg("OSNAPCEN", "TRUY BẮT TÂM", "OSNAPCEN", (ScriptCtx c) => OsnapSet(c, 4, "tâm"));
            Reg("OSNAPEND", "TRUY BẮT ĐIỂM CUỐI", "OSNAPEND", (ScriptCtx c) => OsnapSet(c, 1, "điểm cuối"));
            Reg("OSNAPINT", "TRUY BẮT GIAO ĐIỂM", "OSNAPINT", (ScriptCtx c) => OsnapSet(c, 32, "giao điểm"));
            Reg("OSNAPPER", "TRUY BẮT VUÔNG GÓC", "OSNAPPER", (ScriptCtx c) => OsnapSet(c, 128, "vuông góc"));
            Reg("OSNAPNEA", "TRUY BẮT ĐIỂM GẦN", "OSNAPNEA", (ScriptCtx c) => OsnapSet(c, 512, "điểm gần nhất"));
            Reg("OSNAPQUA", "TRUY BẮT GÓC PHẦN TƯ", "OSNAPQUA", (ScriptCtx c) => OsnapSet(c, 16, "góc phần tư"));
            Reg("OSNAPMID", "TRUY BẮT TRUNG ĐIỂM", "OSNAPMID", (ScriptCtx c) => OsnapSet(c, 2, "trung điểm"));
            foreach (string g in VnLisp.Groups)
            {
                // Copies the group name into a local that each LENH lambda captures, so every
                // generated command lists its own group.
                string gg = g;
                Reg("LENH" + g, "BẢNG PHÍM TẮT " + g, "LENH" + g, (ScriptCtx c) => VnLispListCmd(c, gg));
            }
            Reg("PHIMTATVN", "BỘ PHÍM TẮT LISP VIỆT", "PHIMTATVN", PhimTatVnCmd);
            // A null group is passed here, unlike the per-group LENH commands above.
            Reg("PHIMTATVNLIST", "BẢNG PHÍM TẮT LISP VIỆT", "PHIMTATVNLIST", (ScriptCtx c) => VnLispListCmd(c, null));
        }
        /// <summary>
        /// Returns the drawing scale from KtDims. The negated comparison also catches NaN, so zero,
        /// negative or NaN scales all fall back to 1, and default text heights such as 2.5 * Sc
        /// never become zero or negative.
        /// </summary>
        private static double Sc(ScriptCtx c)
        {
            double s = KtDims.Scale(c.Doc);
            if (!(s > 0)) return 1;
            return s;
        }

        /// <summary>
        /// Keeps single-line text and MText and drops AttributeDefinition, which derives from
        /// TextEntity in ACadSharp. Block attribute definitions are therefore never edited as
        /// ordinary text.
        /// </summary>
        private static List<Entity> Texts(IEnumerable<Entity> sel)
        {
            return sel.Where((Entity e) => (e is TextEntity && !(e is AttributeDefinition)) || e is MText).ToList();
        }

        /// <summary>
        /// Returns 0 for anything that is neither TextEntity nor MText. Callers only pass entities
        /// already filtered by Texts or by a pick filter.
        /// </summary>
        private static double HeightOf(Entity e)
        {
            TextEntity t = e as TextEntity;
            if (t != null) return t.Height;
            MText m = e as MText;
            if (m != null) return m.Height;
            return 0;
        }
        /// <summary>
        /// Toggles underline as a group. If every selected text already starts with the underline
        /// code, the code is removed from all of them; otherwise it is added only to those that
        /// lack it.
        /// </summary>
        private static IEnumerable<Ask> TextULineCmd(ScriptCtx c)
        {
            yield return c.Select("chọn chữ cần thêm / bỏ gạch chân (%%U)");
            if (c.R.None || c.R.Sel == null) yield break;
            List<Entity> ts = Texts(c.R.Sel);
            if (ts.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
            // Single-line text counts as underlined when it starts with "%%u" in either case.
            // MText counts as underlined only when it starts with the exact "\L" code.
            bool allOn = ts.All((Entity e) => (e is TextEntity) ? ((TextEntity)e).Value.StartsWith("%%u", StringComparison.OrdinalIgnoreCase)
                : ((MText)e).Value.StartsWith("\\L", StringComparison.Ordinal));
            c.Ed.EditProps(ts, (Entity e) => {
                TextEntity t = e as TextEntity;
                // Removal cuts the first three characters, the "%%U" prefix that allOn guarantees
                // is there. Adding leaves already-underlined items alone, so they are not prefixed
                // twice.
                if (t != null) t.Value = allOn ? t.Value.Substring(3)
                    : (t.Value.StartsWith("%%u", StringComparison.OrdinalIgnoreCase) ? t.Value : "%%U" + t.Value);
                else { MText m = (MText)e; m.Value = allOn ? Regex.Replace(m.Value.Substring(2), @"\\l$", "")
                    : (m.Value.StartsWith("\\L", StringComparison.Ordinal) ? m.Value : "\\L" + m.Value + "\\l"); }
            }, allOn ? "Bỏ gạch chân chữ" : "Gạch chân chữ");
            // The count reported is every text in the selection, including any that were already
            // in the requested state.
            c.Note((allOn ? "Đã bỏ gạch chân " : "Đã gạch chân ") + ts.Count + " chữ");
        }

        /// <summary>
        /// The direction is decided separately for each entity. If its plain text has any lowercase
        /// letter, the whole entity becomes uppercase; otherwise it becomes lowercase. For example,
        /// "Abc" becomes "ABC" and "ABC" becomes "abc".
        /// </summary>
        private static IEnumerable<Ask> TextCaseSwapCmd(ScriptCtx c)
        {
            yield return c.Select("chọn chữ cần đảo hoa / thường");
            if (c.R.None || c.R.Sel == null) yield break;
            List<Entity> ts = Texts(c.R.Sel);
            if (ts.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
            // Vietnamese culture rules are used for the case mapping, so accented letters convert
            // correctly.
            CultureInfo ci = CultureInfo.GetCultureInfo("vi-VN");
            c.Ed.EditProps(ts, delegate (Entity e) {
                string plain = TextOf(e);
                bool hasLower = plain.Any(char.IsLower);
                Func<string, string> f = (string s) => hasLower ? s.ToUpper(ci) : s.ToLower(ci);
                TextEntity t = e as TextEntity;
                // The regex splits the value into "%%x" control codes, runs of non-% characters,
                // and lone % signs. Only the non-code pieces are case-mapped, so a code such as
                // "%%d" is never turned into "%%D".
                if (t != null) t.Value = Regex.Replace(t.Value, @"%%[a-zA-Z]|[^%]+|%",
                    (Match m) => m.Value.StartsWith("%%") ? m.Value : f(m.Value));
                else { MText m = (MText)e; m.Value = CaseMap(m.Value, f); }
            }, "Đảo chữ hoa / thường");
            c.Note("Đã đảo hoa / thường " + ts.Count + " chữ");
        }

        private static IEnumerable<Ask> TextHtCmd(ScriptCtx c)
        {
            yield return c.Select("chọn các chữ cần đổi chiều cao");
            if (c.R.None || c.R.Sel == null) yield break;
            List<Entity> ts = Texts(c.R.Sel);
            if (ts.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
            // The default height is the remembered "h", or else the height of the first selected
            // text. Zero, negative or NaN input ends the command without making changes.
            yield return c.Number("chiều cao chữ mới", c.Mem("h", HeightOf(ts[0])));
            if (c.R.None || !(c.R.Num > 0)) yield break;
            double h = c.R.Num;
            c.SetMem("h", h);
            c.Ed.EditProps(ts, (Entity e) => {
                TextEntity t = e as TextEntity;
                if (t != null) t.Height = h;
                else { MText m = e as MText; if (m != null) m.Height = h; }
            }, "Đổi cao chữ " + F(h));
            c.Note("Đã đổi cao " + ts.Count + " chữ = " + F(h));
        }

        private static IEnumerable<Ask> TextHtMatchCmd(ScriptCtx c)
        {
            yield return c.Select("chọn các chữ cần đổi chiều cao");
            if (c.R.None || c.R.Sel == null) yield break;
            List<Entity> ts = Texts(c.R.Sel);
            if (ts.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
            // The pick filter returns null to accept an entity and a message to reject it. Only a
            // text or MText can be picked as the sample.
            yield return c.Pick("chọn chữ mẫu (lấy chiều cao)",
                (Entity e) => (e is TextEntity || e is MText) ? null : "Chọn một chữ");
            if (c.R.None || c.R.Ent == null) yield break;
            // The sample's height is applied even if the sample is also among the selected texts.
            // In that case it simply keeps its own height.
            double h = HeightOf(c.R.Ent);
            c.Ed.EditProps(ts, (Entity e) => {
                TextEntity t = e as TextEntity;
                if (t != null) t.Height = h;
                else { MText m = e as MText; if (m != null) m.Height = h; }
            }, "Cao chữ theo chữ mẫu");
            c.Note("Đã đổi cao " + ts.Count + " chữ = " + F(h));
        }

        /// <summary>
        /// Copies the sample's content onto other texts. MText targets receive the raw value with
        /// its formatting codes. Single-line targets receive the plain MText text with line breaks
        /// turned into spaces, because TextEntity holds only one line.
        /// </summary>
        private static IEnumerable<Ask> TextMatchCmd(ScriptCtx c)
        {
            yield return c.Pick("chọn chữ mẫu (lấy nội dung)",
                (Entity e) => (e is TextEntity || e is MText) ? null : "Chọn một chữ");
            if (c.R.None || c.R.Ent == null) yield break;
            Entity src = c.R.Ent;
            string v = TextOf(src);
            string plain = src is MText ? CadScene.MTextPlain((MText)src).Replace("\n", " ") : v;
            yield return c.Select("chọn các chữ cần đổi nội dung");
            if (c.R.None || c.R.Sel == null) yield break;
            // The sample itself is excluded, so selecting it together with its targets does not
            // count it or rewrite it.
            List<Entity> ts = Texts(c.R.Sel).Where((Entity e) => e != src).ToList();
            if (ts.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
            c.Ed.EditProps(ts, delegate (Entity e) {
                TextEntity t = e as TextEntity;
                if (t != null) t.Value = src is MText ? plain : v;
                else { MText m = e as MText; if (m != null) m.Value = v; }
            }, "Nội dung chữ theo chữ mẫu");
            c.Note("Đã đổi nội dung " + ts.Count + " chữ = \"" + plain + "\"");
        }

        private static IEnumerable<Ask> TextRot2PCmd(ScriptCtx c)
        {
            yield return c.Select("chọn chữ cần xoay");
            if (c.R.None || c.R.Sel == null) yield break;
            List<Entity> ts = Texts(c.R.Sel);
            if (ts.Count == 0) { c.Note("Không có chữ trong tập chọn"); yield break; }
            yield return c.Point("điểm thứ nhất của hướng chữ");
            if (c.R.None) yield break;
            XY p1 = c.R.P;
            yield return c.Point("điểm thứ hai", p1);
            if (c.R.None) yield break;
            XY p2 = c.R.P;
            // Atan2 gives the direction from p1 to p2 in radians, in the range -π to π. For
            // example, p1 (0,0) and p2 (1,1) give π/4, which is reported as 45°.
            double ang = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
            c.Ed.EditProps(ts, (Entity e) => {
                TextEntity t = e as TextEntity;
                // Single-line text takes the angle as its rotation. For MText, the AlignmentPoint
                // is set to the unit direction vector (cos, sin, 0), which ACadSharp uses as the
                // MText's X-axis direction.
                if (t != null) t.Rotation = ang;
                else { MText m = e as MText; if (m != null) m.AlignmentPoint = new XYZ(Math.Cos(ang), Math.Sin(ang), 0); }
            }, "Xoay chữ theo hai điểm");
            c.Note("Đã xoay " + ts.Count + " chữ theo góc " + F(ang * 180 / Math.PI) + "°");
        }

        private static IEnumerable<Ask> TextQuickCmd(ScriptCtx c)
        {
            // The height defaults to 2.5 drawing units times the drawing scale unless a height is
            // remembered. The angle defaults to 0 degrees.
            double h = c.Mem("h", 2.5 * Sc(c));
            double ang = c.Mem("a", 0d);
            // The option loop repeats while the reply is the H or A keyword. Any other reply,
            // which is the insertion point, leaves the loop, and its X and Y are read below.
            for (;;)
            {
                yield return c.Point("điểm đặt chữ [H cao chữ " + F(h) + " / A góc " + F(ang) + "°]", null, "H A");
                if (c.R.None) yield break;
                if (c.R.Is("H"))
                {
                    yield return c.Number("chiều cao chữ", h);
                    if (!c.R.None && c.R.Num > 0) { h = c.R.Num; c.SetMem("h", h); }
                    continue;
                }
                if (!c.R.Is("A")) break;
                yield return c.Number("góc chữ (độ)", ang);
                if (!c.R.None) { ang = c.R.Num; c.SetMem("a", ang); }
            }
            double x = c.R.X, y = c.R.Y;
            double rad = ang * Math.PI / 180.0;
            int n = 0;
            for (;;)
            {
                // Each line of text is added as soon as it is entered, so lines written before the
                // user cancels stay in the drawing.
                yield return c.Text("nội dung chữ (Enter = xong)", "", true);
                if (c.R.None || string.IsNullOrEmpty(c.R.Text)) break;
                c.Ed.AddText(c.R.Text, x, y, h, rad);
                n++;
                // The next insertion point moves 1.5 × h perpendicular to the text direction,
                // toward the text's "down" side. At 0° only y drops, by 1.5h. At 90°, x grows by
                // 1.5h, because a line rotated to read upward moves to its right.
                x += 1.5 * h * Math.Sin(rad);
                y -= 1.5 * h * Math.Cos(rad);
            }
            if (n > 0) c.Note("Đã viết " + n + " dòng chữ cao " + F(h));
        }

        // chữ chạy theo cong của cung — mỗi ký tự một TextEntity đặt đúng vị trí
        private static IEnumerable<Ask> TextArcCmd(ScriptCtx c)
        {
            // The filter accepts both arcs and circles. The cast to Circle works for arcs too,
            // because Arc derives from Circle in ACadSharp.
            yield return c.Pick("chọn cung hoặc đường tròn", (Entity e) => (e is Arc || e is Circle) ? null : "Chọn cung hoặc đường tròn");
            if (c.R.None || c.R.Ent == null) yield break;
            Circle ce = (Circle)c.R.Ent;
            yield return c.Text("nội dung chữ", "", true);
            if (c.R.None || string.IsNullOrEmpty(c.R.Text)) yield break;
            string s = c.R.Text;
            yield return c.Number("chiều cao chữ", c.Mem("h", 2.5 * Sc(c)));
            if (c.R.None || !(c.R.Num > 0)) yield break;
            double h = c.R.Num;
            c.SetMem("h", h);
            yield return c.Key("chữ [N ngoài cung / T trong cung]", "N T", "N");
            // Only an explicit T reply places the text inside the curve. A None reply or N places
            // it outside.
            bool inside = !(c.R.None || !c.R.Is("T"));
            double r = ce.Radius;
            // The baseline radius is set so the letters sit clear of the curve. Outside, the
            // baseline is 0.3h beyond it; inside, it is 1.3h within it, leaving room for the
            // letter height. For example, r = 10 and h = 2.5 give rr = 10.75 outside or 6.75
            // inside. If an inside radius collapses to h or less (r = 3 gives -0.25), the curve
            // radius itself is used.
            double rr = inside ? r - 1.3 * h : r + 0.3 * h;
            if (rr <= h) rr = r;
            TextStyle style = c.Ed.NewTextStyle();
            // Each character's advance is measured with the current style. A minimum of 0.3h keeps
            // narrow glyphs and spaces from overlapping. If measuring throws, 0.7h is used as an
            // estimate.
            List<double> wd = s.Select(ch => {
                try { double x0, y0, x1, y1, adv;
                    DimGen.TextInk(ch.ToString(), style, h, out x0, out y0, out x1, out y1, out adv);
                    return Math.Max(adv, 0.3 * h);
                } catch { return 0.7 * h; }
            }).ToList();
            // The total advance divided by the radius gives the angle the whole string spans.
            double total = wd.Sum() / rr;
            Arc a0 = ce as Arc;
            // For an arc, mid is the arc's middle angle; 2π is added to an end angle that is
            // smaller than the start, so arcs crossing 0° are handled. For a circle, mid is π/2,
            // the top. Adding total/2 moves mid to the starting edge, so the string is centred on
            // that middle angle.
            double mid = (a0 != null ? (a0.StartAngle + (a0.EndAngle < a0.StartAngle ? a0.EndAngle + 2 * Math.PI : a0.EndAngle)) / 2 : Math.PI / 2) + total / 2;
            List<Entity> ents = new List<Entity>();
            double acc = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // Characters advance clockwise, and each one is centred on its own slice of arc.
                // For example, with rr = 10 and widths 2 and 2, the first character sits 0.1 rad
                // before mid and the second 0.3 rad before mid.
                double ang = mid - (acc + wd[i] / 2) / rr;
                acc += wd[i];
                // Whitespace still uses up its width, so words stay apart, but it creates no
                // entity.
                if (char.IsWhiteSpace(s[i])) continue;
                // Subtracting π/2 makes each character's baseline tangent to the circle, with the
                // tops pointing away from the centre. Centre/baseline alignment puts that tangent
                // point under the middle of the glyph.
                TextEntity t = new TextEntity { Value = s[i].ToString(), Height = h,
                    Rotation = ang - Math.PI / 2, HorizontalAlignment = TextHorizontalAlignment.Center,
                    VerticalAlignment = TextVerticalAlignmentType.Baseline };
                var p = new XYZ(ce.Center.X + rr * Math.Cos(ang), ce.Center.Y + rr * Math.Sin(ang), 0);
                // Both the insert and alignment points are set to the same position, because with
                // centred alignment the alignment point is the one that determines placement.
                t.InsertPoint = p; t.AlignmentPoint = p;
                if (style != null) t.Style = style;
                c.Ed.ApplyCurrent(t);
                ents.Add(t);
            }
            // All characters are added in one call with one label. The note reports the number of
            // non-whitespace characters and the radius actually used.
            c.Ed.AddEntities(ents, "Chữ cong theo cung");
            c.Note("Đã viết " + ents.Count + " ký tự theo cung bán kính " + F(rr));
        }
    }
}
