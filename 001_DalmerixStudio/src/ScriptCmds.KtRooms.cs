/*
 * Interactive architectural commands that draw ceilings, place lights, label rooms, tile floors
 * and place schedule tables. Each command is an iterator of Ask prompts: it yields a prompt, the
 * caller answers it, and when the iterator resumes the code reads the answer from c.R. Room
 * boundaries come either from a picked closed polyline or REGION, or from detection at the clicked
 * point through KtRoomBound or KtRooms.Boundary, which add any newly detected boundary to the
 * drawing. Table commands build their rows and then hand off to KtPlaceTable for position, text
 * height, auto-update marking and optional CSV export. Values stored with c.SetMem are read back
 * with c.Mem so that later prompts offer them as defaults.
 */
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using CSMath;
using Dalmerix;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Các lệnh script công năng kiến trúc: trần, đèn, nhãn phòng, lát sàn và các bảng thống kê.
    /// Mỗi lệnh là một IEnumerable&lt;Ask&gt;.
    /// </summary>
    public static partial class ScriptCmds
    {
        /// <summary>
        /// Ceiling command: asks for the ceiling settings once, then draws one ceiling per picked
        /// room until the room pick ends without a result.
        /// </summary>
        private static IEnumerable<Ask> KtCeilCmd(ScriptCtx c)
        {
            // A null result means the form was cancelled; the command then ends without any
            // prompts.
            SimpleForm.Values v = SimpleForm.Ask("Mặt bằng trần (TRAN)", "tran", new SimpleForm.Field[]
            {
                SimpleForm.Field.Pick("kind", "Loại trần", 1, new string[]
                {
                    "Trần phẳng",
                    "Trần giật cấp (đường bao + khe đèn hắt)",
                    "Trần thả 600 x 600 (lưới cân giữa phòng)"
                }),
                SimpleForm.Field.Num("level", "Cao độ mặt dưới trần (mm, so với sàn)", 2800.0, null),
                SimpleForm.Field.Num("drop", "Bề rộng giật cấp tính từ tường (mm)", 400.0, null),
                SimpleForm.Field.Num("steph", "Cao thành giật cấp (mm)", 200.0, null),
                SimpleForm.Field.Num("covew", "Rộng khe hắt đèn (mm, 0 = không có khe)", 150.0, null),
                SimpleForm.Field.Num("coveh", "Cao gờ hắt (mm)", 100.0, null),
                SimpleForm.Field.Num("height", "Cao chữ nhãn (mm giấy)", 2.5, null)
            }, "Bấm vào giữa từng phòng (nhãn trần đặt tại điểm bấm), V = vẽ biên trần tự do (không theo phòng), Enter = xong. Mỗi phòng một trần — vẽ lại thì thay trần cũ. Trần giật cấp: khối lượng gồm mặt bằng + thành giật cấp + khe hắt (DGKL / KLKT / THKL).", "Chọn phòng");
            if (v != null)
            {
                // Worked example of label height: if Scale returns 100 and the user enters 1.5,
                // the 2.0 floor applies, giving 2 × 100 = 200 drawing units.
                double sf = KtDims.Scale(c.Doc);
                double ht = sf * System.Math.Max(2.0, v.N("height", 2.5));
                int made = 0;
                while (true)
                {
                    // These are reset on every pass so a room from the previous pass can never be
                    // drawn again. The KtPickRoom callback below fills them in.
                    Entity be = null;
                    double bx = 0.0;
                    double by = 0.0;
                    bool any = false;
                    // KtPickRoom's own prompts are passed straight through to the caller. The
                    // delegate receives the boundary entity and the clicked point, and the ceiling
                    // label is placed at that point.
                    foreach (Ask p in KtPickRoom(c, "TRẦN", delegate(Entity e, double px, double py)
                    {
                        be = e;
                        bx = px;
                        by = py;
                        any = true;
                    }))
                    {
                        yield return p;
                    }
                    // If the callback never ran, the pick ended with no result, for example on
                    // Enter, and the whole command stops.
                    if (!any)
                    {
                        break;
                    }
                    // If the callback ran but gave a null entity, no ceiling is made and the loop
                    // asks again.
                    if (be != null)
                    {
                        string err;
                        // The kind is clamped to 0..2 to match the three Pick options, and step
                        // height, cove width and cove height are clamped to at least 0. Make
                        // returns a description on success, or null with the reason in err.
                        string made2 = KtCeiling.Make(c.Ed, be, System.Math.Max(0, System.Math.Min(2, v.I("kind"))), v.N("level", 2800.0), v.N("drop", 400.0), bx, by, ht, out err, System.Math.Max(0.0, v.N("steph", 200.0)), System.Math.Max(0.0, v.N("covew", 150.0)), System.Math.Max(0.0, v.N("coveh", 100.0)));
                        if (made2 == null)
                        {
                            c.Note("TRAN: " + err);
                        }
                        else
                        {
                            made++;
                            c.Note("Đã vẽ " + made2 + ". DEN để rải đèn, BHT để lập bảng hoàn thiện.");
                        }
                    }
                }
                // The count is only reported for two or more rooms, because a single ceiling
                // already got its own note above.
                if (made > 1)
                {
                    c.Note("Đã vẽ trần " + made.ToString() + " phòng.");
                }
            }
        }

        /// <summary>
        /// Light command. A plain point lays out a grid of lights in the detected room, B lays out
        /// a grid in a picked boundary, and D places single lights. The running total covers all
        /// three modes.
        /// </summary>
        private static IEnumerable<Ask> KtLightsCmd(ScriptCtx c)
        {
            int total = 0;
            while (true)
            {
                // A point with no keyword leads to the else branch below, which detects the room
                // at the click through KtRoomBound.
                yield return c.Point("RẢI ĐÈN: bấm vào GIỮA phòng [B = chọn biên có sẵn / D = đặt từng đèn tại điểm] (Enter = xong)", default(XY?), "B D", null);
                if (c.R.None)
                {
                    break;
                }
                if (c.R.Is("D"))
                {
                    string kind = ((int)c.Mem("loai", 0.0) == 4) ? "T" : (((int)c.Mem("loai", 0.0) == 3) ? "O" : (((int)c.Mem("loai", 0.0) == 2) ? "Y" : (((int)c.Mem("loai", 0.0) == 1) ? "R" : "A")));
                    // The angle is kept in degrees and only converted to radians when a light is
                    // placed.
                    double ang = c.Mem("goc", 0.0);
                    int nd = 0;
                    while (true)
                    {
                        yield return c.Point("điểm đặt " + KtCeiling.LightName(kind) + " [A âm trần / R rọi / Y ray / O ống LED / T đèn thả / G góc = " + ang.ToString("0.#", KCI) + "°] (Enter = xong)", default(XY?), "A R Y O T G", null);
                        if (c.R.None)
                        {
                            break;
                        }
                        // A kind letter only switches and remembers the kind. No light is placed
                        // on this answer.
                        if (c.R.Is("A") || c.R.Is("R") || c.R.Is("Y") || c.R.Is("O") || c.R.Is("T"))
                        {
                            kind = c.R.Key.ToUpperInvariant();
                            c.SetMem("loai", (kind == "R") ? 1 : ((kind == "Y") ? 2 : ((kind == "O") ? 3 : ((kind == "T") ? 4 : 0))));
                        }
                        else if (c.R.Is("G"))
                        {
                            // Defaults to the current angle. Cancelling keeps the old angle and
                            // leaves the stored value unchanged.
                            yield return c.Number("góc đèn (độ, theo trục X)", new double?(ang), default(XY?), false, false, null);
                            if (!c.R.None)
                            {
                                ang = c.R.Num;
                                c.SetMem("goc", ang);
                            }
                        }
                        else
                        {
                            // Degrees are converted to radians, e.g. 90° → 1.5708.
                            KtCeiling.LightAt(c.Ed, kind, c.R.X, c.R.Y, ang * 3.141592653589793 / 180.0);
                            int nd2 = nd;
                            nd = nd2 + 1;
                        }
                    }
                    if (nd > 0)
                    {
                        c.Note("Đã đặt " + nd.ToString() + " đèn tại điểm (lớp KT-DEN). DEMTB để thống kê số lượng.");
                    }
                    // Lights placed one by one are added to the command total after the inner loop
                    // ends.
                    total += nd;
                }
                else
                {
                    Entity be;
                    if (c.R.Is("B"))
                    {
                        // The filter returns an error text for anything that is not a closed
                        // LwPolyline or a Region, and null to accept it.
                        yield return c.Pick("chọn polyline kín / REGION biên phòng", (Entity e) => !(e is LwPolyline && ((LwPolyline)e).IsClosed) && !(e is Region) ? "cần polyline kín hoặc REGION" : null, null, null);
                        if (c.R.None || c.R.Ent == null)
                        {
                            // Cancelling the pick goes back to the room prompt rather than ending
                            // the command.
                            continue;
                        }
                        be = c.R.Ent;
                    }
                    else
                    {
                        string err;
                        // This may create a new boundary entity and add it to the drawing as a
                        // side effect, even if the user cancels the light counts that follow.
                        be = KtRoomBound(c, c.R.X, c.R.Y, out err);
                        if (be == null)
                        {
                            c.Note("RẢI ĐÈN: " + err);
                            continue;
                        }
                    }
                    yield return c.Number("số đèn theo phương X", new double?(c.Mem("nx", 3.0)), default(XY?), false, false, null);
                    if (!c.R.None)
                    {
                        // The cast truncates the entered number, e.g. 3.7 becomes 3 lights. The
                        // truncated value is what gets stored as the next default.
                        int nx = (int)c.R.Num;
                        c.SetMem("nx", nx);
                        yield return c.Number("số đèn theo phương Y", new double?(c.Mem("ny", 2.0)), default(XY?), false, false, null);
                        if (!c.R.None)
                        {
                            int ny = (int)c.R.Num;
                            c.SetMem("ny", ny);
                            // A negative return means the counts were rejected. The message shown
                            // gives the limits: at least 1 per direction and at most 400 lights
                            // per room.
                            int done = KtCeiling.Lights(c.Ed, be, nx, ny);
                            if (done < 0)
                            {
                                c.Note("Số đèn mỗi phương từ 1; tối đa 400 đèn một phòng.");
                            }
                            else
                            {
                                total += done;
                                c.Note("Đã đặt " + done.ToString() + " đèn. DEMTB để thống kê số lượng.");
                            }
                        }
                    }
                }
            }
            if (total > 0)
            {
                c.Note("Tổng " + total.ToString() + " đèn.");
            }
            yield break;
        }


        /// <summary>
        /// Block count table. It selects blocks, sets a count scope, picks an insertion point and
        /// text height, then places the table. The table is either marked to recount automatically
        /// within the stored scope or left static.
        /// </summary>
        private static IEnumerable<Ask> KtCountTable(ScriptCtx c)
        {
            // bước 1 — chọn các block cần đếm
            yield return c.Select("chọn các block cần đếm (đèn, thiết bị vệ sinh, nội thất…) rồi Enter");
            if (c.R.Sel == null || c.R.Sel.Count == 0)
            {
                yield break;
            }
            // Only block inserts are kept. TableEntity derives from Insert in ACadSharp, so it is
            // excluded to avoid counting tables that were placed earlier, and inserts with no
            // block are dropped.
            List<Insert> picked = c.R.Sel.OfType<Insert>().Where((Insert i) => !(i is TableEntity) && i.Block != null).ToList();
            if (picked.Count == 0)
            {
                c.Note("Trong các đối tượng chọn không có block nào.");
                yield break;
            }
            // The default scope is the bounding box of the insert points, padded by 1 unit on each
            // side. For example, inserts at X 10 and X 50 give X0 = 9 and X1 = 51.
            KtSchedules.CountScope sc = new KtSchedules.CountScope
            {
                X0 = picked.Min((Insert i) => i.InsertPoint.X) - 1.0,
                Y0 = picked.Min((Insert i) => i.InsertPoint.Y) - 1.0,
                X1 = picked.Max((Insert i) => i.InsertPoint.X) + 1.0,
                Y1 = picked.Max((Insert i) => i.InsertPoint.Y) + 1.0
            };
            // Block names are stored once, ignoring case. They are listed in the final note after
            // the scope description.
            sc.Names.AddRange(picked.Select((Insert i) => KtSchedules.BlockNameOf(i)).Distinct(System.StringComparer.OrdinalIgnoreCase));
            // bước 2 — vùng đếm (mặc định khung bao vùng chọn) rồi điểm đặt bảng
            bool auto = true;
            string mode = "vùng khung bao các block đã chọn";
            while (true)
            {
                yield return c.Point("điểm đặt bảng (góc trên trái) — bảng tự đếm lại theo " + mode + " [V chọn vùng khác / T cả bản vẽ / K bảng tĩnh]", default(XY?), "V T K", null);
                if (c.R.None)
                {
                    yield break;
                }
                if (c.R.Is("T"))
                {
                    // Choosing T after K turns auto-recount back on, since every scope option sets
                    // auto = true.
                    sc.All = true;
                    auto = true;
                    mode = "cả bản vẽ";
                }
                else if (c.R.Is("K"))
                {
                    // K keeps the current scope values but turns recounting off, so the table will
                    // count only the picked inserts.
                    auto = false;
                    mode = "— bảng TĨNH, không tự đếm lại";
                }
                else
                {
                    if (!c.R.Is("V"))
                    {
                        break;
                    }
                    yield return c.Point("góc thứ nhất của vùng đếm", default(XY?), null, null);
                    if (!c.R.None)
                    {
                        XY p1 = c.R.P;
                        yield return c.Point("góc đối diện", new XY?(p1), null, null);
                        if (!c.R.None)
                        {
                            XY p2 = c.R.P;
                            // The two corners are normalised into min and max, so the corners can
                            // be picked in any order. Cancelling either corner leaves the scope
                            // unchanged and returns to the prompt.
                            sc.All = false;
                            auto = true;
                            sc.X0 = System.Math.Min(p1.X, p2.X);
                            sc.Y0 = System.Math.Min(p1.Y, p2.Y);
                            sc.X1 = System.Math.Max(p1.X, p2.X);
                            sc.Y1 = System.Math.Max(p1.Y, p2.Y);
                            mode = "vùng đã chọn";
                        }
                    }
                }
            }
            // c.R still holds the point answer that broke the loop, which becomes the table's
            // top-left corner.
            double bx = c.R.X;
            double by = c.R.Y;
            // An auto table counts whatever is in the document within the scope. A static table
            // counts only the inserts picked in step 1.
            List<string[]> cells = auto ? KtTables.CountCells(KtSchedules.CountIn(c.Doc, sc).Cast<Entity>()) : KtTables.CountCells(picked.Cast<Entity>());
            if (cells.Count == 0)
            {
                // A single placeholder row with four cells keeps the table from being empty and
                // reports a count of 0.
                cells = new List<string[]>{new string[]{"", "(không có block nào trong phạm vi)", "", "0"}};
            }
            double h0 = 2.5 * KtDims.Scale(c.Doc);
            yield return c.Number("chiều cao chữ bảng trong model (mm)", new double?(h0), default(XY?), false, false, null);
            // If the prompt is cancelled or the value is not positive, the scaled 2.5 default is
            // used.
            double ht = (!c.R.None && c.R.Num > 0.0) ? c.R.Num : h0;
            Insert made = KtTables.Make(c.Ed, "BẢNG THỐNG KÊ THIẾT BỊ / BLOCK", KtTables.CountHeaders, cells, bx, by, ht, KtTables.CountWidths, "KT_COUNTTABLE", null);
            // Only auto tables get the recount marker and the stored scope. Both are written
            // before the table is added to the drawing.
            if (auto)
            {
                KtSchedules.MarkAuto(made, "KT_COUNTTABLE", cells);
                KtSchedules.WriteScope(made, sc);
            }
            c.Ed.AddEntities(new List<Entity>{made}, "BẢNG THỐNG KÊ THIẾT BỊ / BLOCK");
            c.Note("Đã đặt bảng thống kê thiết bị / block (" + cells.Count.ToString() + " dòng)" + (auto ? " — tự đếm lại theo " + mode + (sc.Names.Count > 0 ? (" (" + string.Join(", ", sc.Names) + ")") : "") + " khi thêm / xóa / dời block" : " — bảng tĩnh") + ".");
        }


        /// <summary>
        /// Room finish table: rows are built from the room labels. With no rows the command only
        /// shows a note and asks nothing.
        /// </summary>
        private static IEnumerable<Ask> KtFinishTable(ScriptCtx c)
        {
            List<string[]> cells = KtTables.FinishCells(c.Doc);
            if (cells.Count == 0)
            {
                c.Note("Chưa có nhãn phòng (PHONG).");
            }
            else
            {
                // The placement prompts are passed through. This table is auto-updating and offers
                // no CSV export.
                using (IEnumerator<Ask> enumerator = KtPlaceTable(c, "BẢNG HOÀN THIỆN PHÒNG", KtTables.FinishHeaders, cells, KtTables.FinishWidths, "KT_FINISHTABLE", null, true).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Ask p = enumerator.Current;
                        yield return p;
                    }
                }
            }
            yield break;
        }

        /// <summary>
        /// Furniture schedule: the same flow as the finish table, but a CSV file name is given, so
        /// export is offered after placement.
        /// </summary>
        private static IEnumerable<Ask> KtFurnSchedule(ScriptCtx c)
        {
            List<string[]> cells = KtSchedules.FurnCells(c.Doc);
            if (cells.Count == 0)
            {
                c.Note("Chưa có đồ nội thất (lớp KT-NOITHAT hoặc block thư viện đồ đạc) trong Model.");
            }
            else
            {
                using (IEnumerator<Ask> enumerator = KtPlaceTable(c, "BẢNG THỐNG KÊ NỘI THẤT", KtSchedules.FurnHeaders, cells, KtSchedules.FurnWidths, "KT_FURNSCHED", "Thong_ke_noi_that.csv", true).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Ask p = enumerator.Current;
                        yield return p;
                    }
                }
            }
            yield break;
        }


        /// <summary>
        /// Shared table placement. It asks for the top-left point and the text height, builds the
        /// table, and marks it for auto-update when asked. It can also write the same headers and
        /// rows to CSV.
        /// </summary>
        private static IEnumerable<Ask> KtPlaceTable(ScriptCtx c, string title, string[] headers, List<string[]> cells, double?[] widths, string tag, string csvName, bool auto = false)
        {
            // Cancelling here ends the method before any table is created.
            yield return c.Point("điểm đặt bảng (góc trên trái)", default(XY?), null, null);
            if (!c.R.None)
            {
                double bx = c.R.X;
                double by = c.R.Y;
                double h0 = 2.5 * KtDims.Scale(c.Doc);
                yield return c.Number("chiều cao chữ bảng trong model (mm)", new double?(h0), default(XY?), false, false, null);
                // A cancelled or non-positive height falls back to 2.5 times the document scale.
                double ht = (!c.R.None && c.R.Num > 0.0) ? c.R.Num : h0;
                Insert ins = KtTables.Make(c.Ed, title, headers, cells, bx, by, ht, widths, tag, null);
                if (auto)
                {
                    KtSchedules.MarkAuto(ins, tag, cells);
                }
                c.Ed.AddEntities(new List<Entity>{ins}, title);
                c.Note("Đã đặt " + title.ToLower() + " (" + cells.Count.ToString() + " dòng)" + (auto ? " — tự cập nhật theo mô hình" : "") + ".");
                // Export is only offered when a CSV name was given and a dialog UI is available.
                if (csvName != null && Dlg.HasUi)
                {
                    // The default answer is K, so Enter skips the export.
                    yield return c.Key("xuất thêm CSV? [C = có / K = không]", "C K", "K");
                    if (c.R.Is("C"))
                    {
                        FilePick fp = new FilePick
                        {
                            Filter = "CSV (*.csv)|*.csv",
                            FileName = csvName,
                            Title = TorvoLia.Brand.Title("Lưu CSV")
                        };
                        // If the save dialog is cancelled, nothing is written.
                        if (Dlg.PickSave(fp, null))
                        {
                            // Write errors are caught and shown as a note. The table already added
                            // to the drawing stays in place.
                            try
                            {
                                KtTables.Csv(fp.FileName, headers, cells);
                                c.Note("Đã xuất " + fp.FileName);
                            }
                            catch (System.Exception ex)
                            {
                                c.Note("Không ghi được CSV: " + ex.Message);
                            }
                        }
                    }
                }
            }
            yield break;
        }


        /// <summary>
        /// Room area table built from all room labels or from selected ones.
        /// </summary>
        private static IEnumerable<Ask> KtRoomTable(ScriptCtx c)
        {
            yield return c.Key("nhãn phòng [T = tất cả / C = chọn]", "T C", "T");
            // Any answer other than C, including the default T, counts as "all". This flag is also
            // passed as auto, so a table built from selected labels is static.
            bool all = !c.R.Is("C");
            List<MText> rooms;
            if (c.R.Is("C"))
            {
                yield return c.Select("chọn các nhãn phòng rồi Enter");
                // The selection is filtered to MText carrying the KT_ROOM marker. A null selection
                // becomes an empty list, which leads to the note below.
                rooms = (from t in (c.R.Sel ?? new List<Entity>()).OfType<MText>()
                         where Kx.Has(t, "KT_ROOM")
                         select t).ToList();
            }
            else
            {
                rooms = (from t in c.Doc.Entities.OfType<MText>()
                         where Kx.Has(t, "KT_ROOM")
                         select t).ToList();
            }
            if (rooms.Count == 0)
            {
                c.Note("Chưa có nhãn phòng (PHONG) trong phạm vi.");
            }
            else
            {
                using (IEnumerator<Ask> enumerator = KtPlaceTable(c, "BẢNG DIỆN TÍCH PHÒNG (thông thủy)", KtTables.RoomHeaders, KtTables.RoomCells(c.Doc, rooms), KtTables.RoomWidths, "KT_ROOMTABLE", "Dien_tich_phong.csv", all).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Ask p = enumerator.Current;
                        yield return p;
                    }
                }
            }
            yield break;
        }

        /// <summary>
        /// Flooring table: rows are built from existing floor hatches and placed through
        /// KtPlaceTable as an auto-updating table with no CSV export.
        /// </summary>
        private static IEnumerable<Ask> KtFloorTable(ScriptCtx c)
        {
            List<string[]> cells = KtTables.FloorCells(c.Doc);
            if (cells.Count == 0)
            {
                c.Note("Chưa có sàn nào lát bằng LSAN.");
            }
            else
            {
                using (IEnumerator<Ask> enumerator = KtPlaceTable(c, "BẢNG THỐNG KÊ LÁT SÀN", KtTables.FloorHeaders, cells, KtTables.FloorWidths, "KT_FLOORTABLE", null, true).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Ask p = enumerator.Current;
                        yield return p;
                    }
                }
            }
            yield break;
        }


        /// <summary>
        /// Finds the room boundary at a point. An existing boundary is preferred. Otherwise a
        /// clear-room boundary is detected, turned into an entity and added to the drawing. It
        /// returns null with err set when neither works.
        /// </summary>
        private static Entity KtRoomBound(ScriptCtx c, double x, double y, out string err)
        {
            err = null;
            // 1) biên phòng có sẵn tại điểm bấm
            Entity near = KtFloor.RoomAt(c.Doc, x, y);
            if (near != null)
            {
                return near;
            }
            // 2) chưa có → dò biên thông thủy rồi thêm biên vào bản vẽ
            HatchBoundary.Result b = KtRooms.Boundary(c.Doc, x, y, out err);
            // Boundary has already set err here, so it is passed on unchanged.
            if (b == null)
            {
                return null;
            }
            Entity ent = KtRooms.BoundEntity(c.Doc, b);
            if (ent == null)
            {
                err = "biên phòng dò được không tạo thành vùng";
                return null;
            }
            // The new boundary becomes part of the drawing before it is returned to the caller.
            c.Ed.AddEntities(new List<Entity>{ent}, "Biên phòng");
            return ent;
        }

        /// <summary>
        /// Floor tiling command. It asks for options once, then tiles room after room: it finds the
        /// boundary, picks the tiling origin, builds the hatch, replaces the room's old floor, and
        /// adds to the area total.
        /// </summary>
        private static IEnumerable<Ask> KtFloorCmd(ScriptCtx c)
        {
            // The dialog opens with the previously saved options. A null result cancels the
            // command.
            FloorDialog.Opts fo = FloorDialog.Ask(FloorDialog.Load());
            if (fo != null)
            {
                if (Dlg.HasUi)
                {
                    FloorDialog.Save(fo);
                }
                int done = 0;
                double sum = 0.0;
                while (true)
                {
                    yield return c.Point("LÁT SÀN: bấm vào GIỮA phòng [B = chọn biên có sẵn] (Enter = xong)", default(XY?), "B", null);
                    if (c.R.None)
                    {
                        break;
                    }
                    Entity bound;
                    double rx, ry;
                    if (c.R.Is("B"))
                    {
                        yield return c.Pick("chọn polyline kín / REGION biên phòng", (Entity e) => !(e is LwPolyline && ((LwPolyline)e).IsClosed) && !(e is Region) ? "cần polyline kín hoặc REGION" : null, null, null);
                        if (c.R.None || c.R.Ent == null)
                        {
                            continue;
                        }
                        bound = c.R.Ent;
                        // These values are always overwritten below, by the centred origin or by
                        // the start-point prompt.
                        rx = c.R.X;
                        ry = c.R.Y;
                    }
                    else
                    {
                        rx = c.R.X;
                        ry = c.R.Y;
                        string err;
                        bound = KtRoomBound(c, rx, ry, out err);
                        if (bound == null)
                        {
                            c.Note("LSAN: " + err);
                            continue;
                        }
                    }
                    // Centred tiling uses the centre of the first loop's bounding box. For
                    // example, X in [0, 4000] and Y in [0, 3000] gives an origin of (2000, 1500).
                    if (fo.Center)
                    {
                        List<double[]> lr = KtFloor.Loops(bound);
                        if (lr.Count == 0)
                        {
                            c.Note("LSAN: biên phòng không đọc được.");
                            continue;
                        }
                        double[] lp = lr[0];
                        double min = double.MaxValue;
                        double miy = double.MaxValue;
                        double max = double.MinValue;
                        double may = double.MinValue;
                        // Loops are flat arrays of x, y pairs. The i + 1 check stops an odd
                        // trailing value from being read.
                        for (int i = 0; i + 1 < lp.Length; i += 2)
                        {
                            min = System.Math.Min(min, lp[i]);
                            max = System.Math.Max(max, lp[i]);
                            miy = System.Math.Min(miy, lp[i + 1]);
                            may = System.Math.Max(may, lp[i + 1]);
                        }
                        rx = (min + max) / 2.0;
                        ry = (miy + may) / 2.0;
                    }
                    else
                    {
                        // Cancelling the start point skips this room but keeps the command
                        // running.
                        yield return c.Point("điểm bắt đầu lát (mép viên gạch / đầu ván gỗ đầu tiên)", default(XY?), null, null);
                        if (c.R.None)
                        {
                            continue;
                        }
                        rx = c.R.X;
                        ry = c.R.Y;
                    }
                    string err2;
                    Hatch h = KtFloor.Make(c.Doc, bound, fo.Mat, rx, ry, fo.AngleDeg * 3.141592653589793 / 180.0, fo.Waste, out err2);
                    if (h == null)
                    {
                        c.Note("LSAN: " + err2);
                        continue;
                    }
                    // lát lại thì thay sàn cũ của phòng đó
                    List<Entity> g = KtFloor.Old(c.Doc, bound);
                    if (g.Count > 0)
                    {
                        c.Ed.Delete(g);
                    }
                    c.Ed.AddEntities(new List<Entity>{h}, "Lát sàn");
                    int done2 = done;
                    done = done2 + 1;
                    // The area is computed from the boundary's loops in m² and added to the total
                    // for the final note.
                    sum += KtFloor.AreaM2(KtFloor.Loops(bound));
                    c.Note("Đã lát " + err2);
                }
                if (done > 0)
                {
                    c.Note("Đã lát " + done.ToString() + " phòng, tổng " + sum.ToString("0.00") + " m². Lập bảng thống kê: BSAN.");
                }
            }
            yield break;
        }

        /// <summary>
        /// Room label command. For each room it gets a boundary, places a label, notes the area and
        /// advances the room code. The next code is saved when a UI is available.
        /// </summary>
        private static IEnumerable<Ask> KtRoomCmd(ScriptCtx c)
        {
            KtRooms.Opts o = RoomDialog.Ask(RoomDialog.Load());
            if (o != null)
            {
                // The document scale is passed to Label, which uses it to size the label.
                double sc = KtDims.Scale(c.Doc);
                int done = 0;
                double sum = 0.0;
                while (true)
                {
                    Entity be;
                    double lx;
                    double ly;
                    if (o.Auto)
                    {
                        // In auto mode one click is both the detection seed and the label
                        // position.
                        yield return c.Point("bấm vào GIỮA phòng " + o.Code + " (cũng là vị trí nhãn) (Enter = xong)", default(XY?), null, null);
                        if (c.R.None)
                        {
                            break;
                        }
                        lx = c.R.X;
                        ly = c.R.Y;
                        string err;
                        HatchBoundary.Result b = KtRooms.Boundary(c.Doc, lx, ly, out err);
                        if (b == null)
                        {
                            c.Note("PHONG: " + err);
                            continue;
                        }
                        // Unlike KtRoomBound, this path always detects and adds a new boundary,
                        // without looking for an existing one at the point.
                        be = KtRooms.BoundEntity(c.Doc, b);
                        if (be == null)
                        {
                            c.Note("PHONG: biên phòng dò được không tạo thành vùng.");
                            continue;
                        }
                        c.Ed.AddEntities(new List<Entity>{be}, "Biên phòng");
                    }
                    else
                    {
                        // Cancelling either the boundary pick or the label point ends the whole
                        // command. The floor command only skips the room in that case.
                        yield return c.Pick("chọn đường bao thông thủy phòng " + o.Code + " (Enter = xong)", (Entity e) => !(e is LwPolyline && ((LwPolyline)e).IsClosed) && !(e is Region) ? "cần polyline kín hoặc REGION" : null, null, null);
                        if (c.R.None || c.R.Ent == null)
                        {
                            break;
                        }
                        be = c.R.Ent;
                        yield return c.Point("vị trí nhãn phòng", default(XY?), null, null);
                        if (c.R.None)
                        {
                            break;
                        }
                        lx = c.R.X;
                        ly = c.R.Y;
                    }
                    MText txt = KtRooms.Label(c.Doc, be, lx, ly, o, sc);
                    c.Ed.AddEntities(new List<Entity>{txt}, "Nhãn phòng " + o.Code);
                    // A null area counts as 0 in both the total and the note.
                    double? ma = KtRooms.Area(be);
                    sum += ma.GetValueOrDefault();
                    int done2 = done;
                    done = done2 + 1;
                    c.Note("Phòng " + o.Code + " " + o.Name + ": S = " + ma.GetValueOrDefault().ToString("0.00") + " m²");
                    // The code advances after every label. Saving it means the dialog opens with
                    // the following code next time.
                    o.Code = KtRooms.Next(o.Code);
                    if (Dlg.HasUi)
                    {
                        RoomDialog.Save(o);
                    }
                }
                if (done > 0)
                {
                    c.Note("Đã đặt " + done.ToString() + " nhãn phòng, tổng " + sum.ToString("0.00") + " m². Sửa biên rồi chạy CNPH để cập nhật diện tích.");
                }
            }
            yield break;
        }


        /// <summary>
        /// Updates room labels, either all of them or only selected ones, and reports how many were
        /// updated and how many were skipped.
        /// </summary>
        private static IEnumerable<Ask> KtRoomUpdate(ScriptCtx c)
        {
            yield return c.Key("cập nhật nhãn phòng [T = tất cả / C = chọn]", "T C", "T");
            // Every marked label is collected first. Choosing C replaces this list with the
            // filtered selection.
            IEnumerable<MText> rooms = (from t in c.Doc.Entities.OfType<MText>()
                                        where Kx.Has(t, "KT_ROOM")
                                        select t).ToList();
            if (c.R.Is("C"))
            {
                yield return c.Select("chọn các nhãn phòng rồi Enter");
                rooms = (from t in (c.R.Sel ?? new List<Entity>()).OfType<MText>()
                         where Kx.Has(t, "KT_ROOM")
                         select t).ToList();
            }
            // The result holds the updated count at index 0 and the skipped count at index 1, as
            // the note reads them.
            int[] cnt = KtRooms.Update(c.Ed, rooms);
            c.Note("Cập nhật " + cnt[0].ToString() + " phòng; bỏ qua " + cnt[1].ToString() + " nhãn mất biên / biên lỗi.");
            yield break;
        }

    }
}
