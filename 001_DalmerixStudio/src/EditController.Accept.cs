/*
 * Handles Enter, Escape and each accepted point by switching on the `mode` field, so a multi-step
 * command moves from one prompt mode to the next until it adds an entity or applies an edit. Enter
 * picks a default or ends an open-ended loop. Escape undoes one layer of transient state per
 * press. Finish resets all the per-command state these methods share, closes an open undo group,
 * runs deferred work, fires the end notice and drains posted commands, so any value still needed
 * after it must be copied out first.
 */
namespace Dalmerix.Studio;

using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

/// <summary>Bộ điều khiển lệnh vẽ/sửa: click đổi điểm, mọi điểm đi qua bắt dính, vẽ xem trước theo điểm rê.</summary>
public sealed partial class EditController
{
    /// <summary>ENTER: xác nhận lệnh đang làm (click là đổi điểm, không chốt).</summary>
    private void Enter()
    {
        // An active selection operation gets Enter first; if SelOpEnter reports it handled the
        // key, the command mode is not touched.
        if (InSelectPrompt && SelOpEnter())
        {
            return;      // ENTER giữa khi vẽ khung chọn → chọn theo khung
        }

        // With AcadPgp.On, DimAcadEnter may consume Enter before the mode switch runs.
        if (AcadPgp.On && DimAcadEnter())
        {
            return;      // ENTER trước lệnh ngắn AutoCAD
        }

        switch (mode)
        {
            case Mode.Idle:
                // An empty Enter while idle restarts lastCmd; before any command has run, lastCmd
                // is null and Enter does nothing.
                if (lastCmd != null)
                {
                    Start(lastCmd);
                }

                break;      // ENTER trống = lặp lệnh trước

            case Mode.Select:
                // Enter on an empty selection ends the command with no action.
                if (Ed.Selection.Count == 0)
                {
                    Finish();
                }
                else if (cmd == "ERASE")
                {
                    // ERASE groups the selection with the flag set to true, while the general
                    // branch below passes false, then erases and finishes in one step.
                    DoErase(Group(Ed.Selection, true));
                    Finish();
                }
                else if (cmd == "NTUONG" || cmd == "TTCOT")
                {
                    // The selection and the command key are copied into locals before Finish,
                    // because Finish sets cmd to null; RunSelCmd then starts from an idle
                    // controller with the captured values.
                    List<Entity> chon = System.Linq.Enumerable.ToList(Ed.Selection);
                    string phim = cmd;
                    Finish();
                    RunSelCmd(phim, chon);
                }
                else if (cmd == "EXPLODE")
                {
                    // EXPLODE snapshots the selection the same way, so DoExplode gets the list as
                    // it was before Finish.
                    List<Entity> chon = System.Linq.Enumerable.ToList(Ed.Selection);
                    Finish();
                    DoExplode(chon);
                }
                else
                {
                    // Other commands keep the grouped selection in cmdSel, which stays valid until
                    // Finish resets it to an empty list.
                    cmdSel = Group(Ed.Selection, false);
                    if (cmd == "ARRAY")
                    {
                        ArAfterSel();
                    }
                    else
                    {
                        // MIRROR asks for the first mirror-line point next; every other command
                        // reaching here asks for a base point.
                        mode = cmd == "MIRROR" ? Mode.MirP1 : Mode.Base;
                        UpdatePrompt();
                    }
                }

                break;

            case Mode.MaSrc:
            case Mode.MaDest:
                // During MATCHPROP source or target picking, Enter simply ends the command.
                Finish();
                break;      // ENTER trên lúc chọn = xong

            case Mode.ArType:
                StartArRect();
                break;      // ENTER mặc định = chữ nhật

            case Mode.ArRect:
            case Mode.ArPolar:
                // Both array modes build the array from the parameters currently set.
                MakeArray();
                break;

            case Mode.Target:
                // For MOVE, Enter passes the base point itself as the displacement, so a base
                // picked at (3,4) moves the objects by (3,4). For COPY, Enter only ends the copy
                // loop, and Finish closes the undo group opened at the base point.
                if (cmd == "MOVE")
                {
                    DoMove(baseX, baseY);
                }
                else
                {
                    Finish();
                }

                break;      // chép: ENTER sau lần cuối

            case Mode.PlNext:
                // Fewer than two points draws nothing. For example, one click and then Enter
                // clears the point and ends the command without adding a polyline.
                if (plPts.Count >= 2)
                {
                    LwPolyline pl = Ed.AddPolyline(plPts, false);
                    Note("Đã vẽ đa tuyến " + pl.Vertices.Count + " đỉnh");
                }

                plPts.Clear();
                Finish();
                break;      // kết thúc đa tuyến

            case Mode.WallNext:
                // Enter ends the wall as an open run; the closed version is made in Accept when
                // the first point is clicked again.
                MakeWall(false);
                break;      // kết thúc tường hở

            case Mode.TxtHeight:
                // Enter at the height prompt reuses lastTxtH instead of a measured height.
                txtH = lastTxtH;
                TxtAfterHeight();
                break;      // ENTER = lấy chiều cao vừa dùng

            case Mode.TxtRot:
                // Ucs.Ang used as the rotation lays the text along the UCS x axis.
                StartContent(Ucs.Ang);
                break;      // ENTER = chữ nằm ngang (góc UCS)

            case Mode.Grip:
                GripCycle();
                break;      // ENTER = kiểu tiếp theo của điểm đang nóng

            case Mode.MirAsk:
                DoMirror(false);
                break;      // ENTER = giữ nguyên đối tượng

            case Mode.OffDist:
                // The distance already held in OffsetDist is kept and the prompt moves on to
                // picking an object.
                mode = Mode.OffPick;
                UpdatePrompt();
                break;      // offset: ENTER = dùng khoảng đang hiển thị

            case Mode.OffSide:
                // Clearing offEnt makes the next pick choose a new object to offset.
                offEnt = null;
                mode = Mode.OffPick;
                UpdatePrompt();
                break;      // chọn đối tượng lần khác

            case Mode.FilRadius:
                mode = Mode.FilFirst;
                UpdatePrompt();
                break;      // ENTER giữ bán kính — chọn đối tượng

            case Mode.FurnRot:
                // Enter at the rotation prompt places the furniture at angle 0.
                PlaceFurn(0);
                break;      // ENTER = đặt không xoay

            case Mode.DimP1:
                // Only LIN and ALI kinds can switch from picking an extension point to picking an
                // object to measure; other kinds end here.
                if (dimKind == "LIN" || dimKind == "ALI")
                {
                    mode = Mode.DimPick;
                    UpdatePrompt();      // ENTER ở điểm gióng đầu → chọn đối tượng đo
                }
                else
                {
                    Finish();
                }

                break;

            case Mode.DimAngPick1:
                // ang3 marks a vertex-and-two-points angular dimension; Accept reads it at
                // DimAngLoc to skip attaching line links.
                ang3 = true;
                mode = Mode.DimAngV;
                UpdatePrompt();
                Refresh();
                return;      // ENTER = đo theo đỉnh và hai điểm

            case Mode.HatchPick:
                // Enter builds the hatch from the regions marked so far.
                MakeHatch();
                break;      // ENTER = tô vùng vừa đánh dấu

            default:
                // Unlisted modes end normally, without setting finishCancel.
                Finish();
                break;
        }
    }

    /// <summary>
    /// ESC: hủy theo thứ tự — lasso, khung đang kéo, khung chọn, grip, đa tuyến đang vẽ, lệnh dở; rỗi tay thì bỏ chọn.
    /// </summary>
    public void Escape()
    {
        // Each check clears one layer and returns, so repeated Escape unwinds lasso, then drag
        // box, then selection operation, then the command, then the selection.
        if (lassoOn)
        {
            lassoOn = false;
            lassoPts.Clear();
            // Box state is cleared along with the lasso, so no drag box survives the cancelled
            // lasso.
            boxOn = false;
            boxPress = false;

            OverlayChanged?.Invoke();
            return;
        }

        if (boxOn)
        {
            boxOn = false;
            OverlayChanged?.Invoke();
            return;      // boxOn = ĐANG KÉO khung, hủy khung
        }

        // Cancelling a selection operation leaves the mode and the picked objects as they are.
        if (selOp != SelOp.None)
        {
            selOp = SelOp.None;
            selPts.Clear();
            UpdatePrompt();
            OverlayChanged?.Invoke();
            return;      // đang vẽ khung chọn → chỉ hủy khung, đối tượng KHÔNG đụng
        }

        // Grip editing ends through GripEnd rather than Finish.
        if (mode == Mode.Grip)
        {
            GripEnd();
        }
        else if (mode == Mode.PlNext)
        {
            // Escape while drawing a polyline behaves like Enter, so a polyline with two or more
            // points is still kept.
            Enter();               // kết thúc đa tuyến (xoá điểm rê)
        }
        else if (mode != Mode.Idle)
        {
            // The flag is set before Finish so it is already in place when Finish fires the end
            // event; Finish clears it itself only when no command name was active.
            finishCancel = true;   // ESC mà đang làm dở = HUỶ
            Finish();
            Note("*Thôi*");
        }
        else
        {
            // Escape while idle drops the selection.
            ClearSelection();      // rỗi tay → bỏ chọn đối tượng
        }
    }

    /// <summary>Thoát grip sau lệnh sửa (không qua Finish).</summary>
    private void CancelGrip()
    {
        // Returns to Idle without the Finish cleanup, so cmd, the selection and posted commands
        // are left untouched.
        mode = Mode.Idle;
        hotGrip = null;
        UpdatePrompt();
        OverlayChanged?.Invoke();
    }

    /// <summary>Đặt tỉ lệ kiểu đường chung (LTSCALE) có Undo/Redo: ghi vào header bản vẽ và cảnh đang hiển thị.</summary>
    public void SetLtScale(double v)
    {
        // The old value is read before RunFn so the undo action can restore it.
        double old = Ed.Doc.Header.LineTypeScale;

        // Một thao tác dùng chung cho Undo/Redo: header bản vẽ + tỉ lệ của cảnh (giá trị không dương thì cảnh dùng 1).
        void @set(double k)
        {
            Ed.Doc.Header.LineTypeScale = k;
            // The drawing header keeps the value as given, but the scene gets 1 for any value that
            // is not positive; for example, v = 0 stores 0 in the header and 1 in the scene.
            Ed.Cs.Scene.LtScale = k > 0 ? k : 1;
        }

        // The same local setter serves both do and undo, so the header and the scene change
        // together in either direction.
        Ed.RunFn("LTSCALE " + F(v), () => @set(v), () => @set(old));
        // The previous value is shown only when it differs from the new one.
        Note("Tỉ lệ kiểu đường chung (LTSCALE) = " + F(v) + (old != v ? " (trước " + F(old) + ")" : ""));
    }

    private void Finish()
    {
        dimAsk = null;  // huỷ chờ DIMSTYLE dở
        // The command name is captured before cmd is nulled, so the end event can still be fired
        // for it after all state is reset.
        string?
            kt = cmd;  // gọi FireEnded ở CUỐI, sau khi đã dọn trạng thái
        // A command ending in the middle of a script also clears the script's unfinished state.
        if (scIt != null || mode == Mode.Script)
        {
            ScriptCleanup();  // lệnh kết thúc giữa script → dọn phần dở của script
        }

        // Computed before mode is reset, and true only once the command has passed selection and
        // base-point picking. For example, MOVE cancelled at the base prompt yields false, so the
        // selection is kept.
        bool copyFamily = (cmd == "MOVE" || cmd == "COPY" || cmd == "ROTATE" || cmd == "SCALE" || cmd == "ARRAY")
                          && mode != Mode.Select && mode != Mode.Base;
        // From here on, every per-command field returns to its idle value, so the next Start sees
        // no leftovers.
        mode = Mode.Idle;
        cmd = null;
        cmdSel = [];
        plPts.Clear();
        wallPts.Clear();
        liveText = "";
        hotGrip = null;
        offEnt = null;
        filEnt = null;
        dimSeries.Clear();
        maSrc = null;
        arExt = null;
        hatchRegions.Clear(); hatchSeeds.Clear(); hatchPreview = null;
        // Closes the undo group opened by Ed.Begin at a COPY base point or a text insertion point,
        // so all of that command's changes undo as one step.
        if (groupOpen)
        {
            groupOpen = false;
            Ed.End();
        }

        // The deferred action is taken and nulled before it runs, so a Finish reached from inside
        // it will not run it again. Exceptions are reported through ErrorHook and Note, not
        // rethrown.
        if (scLater != null)
        {
            Action suaMuon = scLater;
            scLater = null;
            try
            {
                suaMuon();
            }   // việc hoãn đến sau khi lệnh kết thúc
            catch (Exception loiMuon)
            {
                ErrorHook?.Invoke("việc sau lệnh", loiMuon);
                Note("Lỗi: " + loiMuon.Message);
            }
        }

        // Ed.AutoNote is consumed once and appended to the current message; for example, Message
        // "A" and AutoNote "B" give "A — B".
        if (Ed != null && !string.IsNullOrEmpty(Ed.AutoNote))
        {
            string phu = Ed.AutoNote!;
            Ed.AutoNote = null;
            Note((string.IsNullOrEmpty(Message) ? "" : Message + " — ")
                 + phu);
        }           // ghép ghi chú tự động vào thông báo

        gripsDirty = true;

        // After move, copy, rotate, scale or array, the selection is saved in prevSel and then
        // cleared, and listeners are told.
        if (copyFamily && Ed.Selection.Count > 0)
        {
            prevSel = System.Linq.Enumerable.ToList(Ed.Selection);     // hoàn tất các lệnh chép/sửa: không giữ chọn
            Ed.Selection.Clear();
            SelectionChanged?.Invoke();
        }

        // Selection-operation, lasso, one-shot snap, angle-lock and tracking state are reset even
        // if the command never used them.
        selOp = SelOp.None;
        selPts.Clear();
        selRemove = false;
        selUndo.Clear();
        lassoOn = false;
        osOverride = null;
        angleLock = null;
        trackPts.Clear();
        UpdatePrompt();
        OverlayChanged?.Invoke();

        // The end event fires only after the controller is back in Idle, so handlers see a clean
        // state.
        if (kt != null)
        {
            FireEnded(kt); // báo lệnh đã kết thúc
        }
        else
        {
            finishCancel = false; // không mang cờ hủy sang lệnh mới
        }

        // Posted commands run last, so each one starts from the fully reset idle state.
        DrainPosted(); // chạy lệnh đã xếp hàng (Post)
    }

    /// <summary>Chốt điểm có hiệu lực: snap nếu bắt được, còn không thì con trỏ / tọa độ đã gõ (đã nhân ortho tùy chế độ).</summary>
    private void Accept(double x, double y)
    {
        // The point is recorded before any mode check, including for points that are rejected
        // below.
        RecordPoint(x, y);        // ghi điểm
        // The snap override, angle lock and tracking points are cleared before dispatch, so they
        // apply to exactly one accepted point whatever the mode does with it.
        osOverride = null;        // phím tắt snap chỉ dùng MỘT lần
        angleLock = null;         // khóa góc dính ĐÚNG 1 điểm (gõ @d<a)
        trackPts.Clear();
        switch (mode)
        {
            case Mode.Script:
                // During a script, the point is passed to ScriptAccept and Refresh is skipped.
                ScriptAccept(
                    x,
                    y);
                return;         // đang chạy script: điểm thuộc về script

            case Mode.Base:
                // The base point also becomes the rubber-band origin, and the copy counter
                // restarts.
                baseX = rbX = x;
                baseY = rbY = y;
                copies = 0;
                if (cmd == "COPY")
                {
                    // COPY opens one undo group that stays open across every copy click until
                    // Finish.
                    Ed.Begin("Chép");
                    groupOpen = true;
                }

                // ROTATE asks for an angle and SCALE for a factor, both measured from this base;
                // every other command asks for a target point.
                mode = cmd == "ROTATE"
                    ? Mode.RotAngle
                    : cmd == "SCALE"
                        ? Mode.ScFactor
                        : Mode.Target; // đối tượng quay quanh điểm vừa chọn
                UpdatePrompt();
                break;

            case Mode.Target:
                if (cmd == "MOVE")
                {
                    // The displacement is target minus base; for example, base (1,2) and target
                    // (4,6) move the objects by (3,4).
                    DoMove(x - baseX, y - baseY);
                }
                else
                {
                    // Each click adds another copy, and the command stays in Target mode for more.
                    Ed.Copy(cmdSel, x - baseX, y - baseY);
                    copies++;
                    // With AutoRebuild on, the copied objects are taken from the values of
                    // LastCopyPairs, and the host walls returned by DoorHosts for them are
                    // rebuilt.
                    if (KtEdit.AutoRebuild)
                    {
                        KtEdit.RebuildHosts(
                            Ed,
                            KtEdit
                                .DoorHosts(
                                    Ed.LastCopyPairs
                                        .Select(p => p.Value)
                                        .ToList())); // chép cửa/cửa sổ theo tường: dựng lại tường chủ
                    }

                    // The label carries the count only from the second copy on; for example, the
                    // third click gives "× 3" and a note ending "(lần 3)".
                    Ed.Rename("Chép " + cmdSel.Count + " đối tượng" +
                              (copies > 1 ? " × " + copies : ""));
                    Note(Ed.LastNote +
                         (copies > 1 ? " (lần " + copies + ")" : ""));
                }

                break;

            case Mode.RotAngle:
                // A point on the base gives no direction, so it is rejected; the return keeps the
                // mode and skips Refresh.
                if (Math.Abs(x - baseX) < 1e-12 && Math.Abs(y - baseY) < 1e-12)
                {
                    Note("Điểm trùng điểm gốc");
                    return;
                }
                else
                {
                    // The angle is measured in the UCS plane. For example, base (0,0), point (0,5)
                    // and Ucs.Ang 0 rotate by π/2.
                    DoRotate(
                        Math.Atan2(
                            y -
                            baseY,
                            x -
                            baseX) -
                        Ucs.Ang);
                } // góc đo trên MẶT PHẲNG UCS

                break;

            case Mode.ScFactor:
                // The factor is the plain distance from the base; a point 3 across and 4 up scales
                // by 5.
                DoScale(Math.Sqrt(((x - baseX) * (x - baseX)) + ((y - baseY) * (y - baseY))));
                break;

            case Mode.ScRef1:
                // The first reference point also moves the rubber-band origin so the reference
                // length is previewed from it.
                refX = rbX = x;
                refY = rbY = y;
                mode = Mode.ScRef2;
                UpdatePrompt();
                break;
            case Mode.ScRef2:
                // A zero reference length would make the later division meaningless, so it is
                // rejected and the mode stays.
                refLen = Math.Sqrt((((x - refX) * (x - refX)) + ((y - refY) * (y - refY))));
                if (refLen < 1e-12)
                {
                    Note("Chiều dài tham chiếu bằng 0");
                    return;
                }
                else
                {
                    // The rubber band goes back to the base point, because the new length is
                    // measured from there.
                    rbX = baseX;
                    rbY = baseY;
                    mode = Mode.ScNew;
                    UpdatePrompt();
                }

                break;
            case Mode.ScNew:
                // Factor = new distance / reference length; for example, refLen 2 and a point 6
                // from the base scale by 3.
                DoScale(
                    Math.Sqrt(((x - baseX) * (x - baseX)) + ((y - baseY) * (y - baseY))) /
                    refLen);
                break;

            case Mode.LineFirst:
                // The first point anchors the rubber band; lines are chained from rbX, rbY
                // afterwards.
                firstX = rbX = x;
                firstY = rbY = y;
                mode = Mode.LineNext;
                UpdatePrompt();
                break;

            case Mode.LineNext:
                // A point equal to the previous one within 1e-9 would make a zero-length line, so
                // it is rejected.
                if (Math.Abs(x - rbX) < 1e-9 && Math.Abs(y - rbY) < 1e-9)
                {
                    Note("Điểm trùng điểm trước");
                    return;
                }

                // Each segment is added at once and kept in lineSegs, and its end becomes the
                // start of the next segment.
                lineSegs.Add(Ed.AddLine(rbX, rbY, x, y));
                segs++;
                rbX = x;
                rbY = y;
                Note("Đã vẽ " + segs + " đoạn");
                UpdatePrompt();
                break;

            // kéo giãn: 2 góc khung, rồi điểm gốc và điểm đến
            case Mode.KwBox1: kwX0 = x; kwY0 = y; mode = Mode.KwBox2; UpdatePrompt(); break;
            // The box is rejected when either width or height is zero.
            case Mode.KwBox2:
                if (Math.Abs(x - kwX0) < 1e-9 || Math.Abs(y - kwY0) < 1e-9) { Note("Khung bằng 0"); return; }
                kwX1 = x; kwY1 = y; mode = Mode.KwBase; UpdatePrompt(); break;
            // The base point of the stretch also anchors the rubber band for the target.
            case Mode.KwBase: baseX = rbX = x; baseY = rbY = y; mode = Mode.KwTarget; UpdatePrompt(); break;
            case Mode.KwTarget:
            {
                // The box corners go to Stretch in click order, with target minus base as the
                // displacement; Finish runs after the result note.
                string kq = KtEdit.Stretch(Ed, [kwX0, kwY0, kwX1, kwY1], x - baseX, y - baseY);
                Note(kq);
                Finish();
                break;
            }

            case Mode.WallFirst:
                // A new wall starts from a cleared point list with this point as its first vertex.
                wallPts.Clear();
                wallPts.Add(new XY(x, y));
                rbX = x;
                rbY = y;
                mode = Mode.WallNext;
                UpdatePrompt();
                break;

            case Mode.DoorPick:
                // PlaceDoor handles the click and decides itself whether the command goes on.
                PlaceDoor(
                    x,
                    y);
                break;

            case Mode.CirCenter:
                // The centre anchors the rubber band for the radius prompt.
                cirX = rbX = x;
                cirY = rbY = y;
                mode = Mode.CirRadius;
                UpdatePrompt();
                break;

            case Mode.ArCenter:
                // Picking a centre switches to the polar array.
                arCx = x; arCy = y; mode = Mode.ArPolar; UpdatePrompt(); OverlayChanged?.Invoke();  // tâm xong → mảng tròn

                break;
            case Mode.ArRect:
            {
                // The drag spacing is split over the gaps; for example, 4 columns and dx = 30 give
                // ArDC = 10. An axis with one item or no movement keeps its old spacing, and the
                // mode stays so Enter builds the array.
                double dx = x - rbX;
                double dy = y - rbY;
                if (ArCols > 1 && Math.Abs(dx) > 1e-9)
                {
                    ArDC = dx / (ArCols - 1);
                }

                if (ArRows > 1 && Math.Abs(dy) > 1e-9)
                {
                    ArDH = dy / (ArRows - 1);
                }

                UpdatePrompt();
                OverlayChanged?.Invoke();
                break;
            }

            case Mode.FurnPoint:
                // The insertion point is stored and the rubber band starts there for the rotation
                // prompt.
                furnX = rbX = x;
                furnY = rbY = y;
                mode = Mode.FurnRot;
                UpdatePrompt();
                break;

            case Mode.DimP1:
                // The source object under the point is saved so the dimension can later be linked
                // to it.
                dimA = new XYZ(x, y, 0);
                dimSrcA = SrcHere(x, y);
                rbX = x;
                rbY = y;
                mode = Mode.DimP2;
                UpdatePrompt();
                break;

            case Mode.DimAngV:
                // The vertex anchors the rubber band for the two angle points.
                angV = new XYZ(x, y, 0);
                rbX = x;
                rbY = y;
                mode = Mode.DimAngP1;
                UpdatePrompt();
                break;

            case Mode.DimAngP1:
                // A point on the vertex gives no direction for the angle, so it is rejected.
                if (Math.Abs(x - angV.X) < 1e-9 && Math.Abs(y - angV.Y) < 1e-9)
                {
                    Note("Điểm trùng đỉnh");
                    return;
                }

                angP1 = new XYZ(x, y, 0);
                mode = Mode.DimAngP2;
                UpdatePrompt();
                break;

            case Mode.DimAngP2:
                if (Math.Abs(x - angV.X) < 1e-9 && Math.Abs(y - angV.Y) < 1e-9)
                {
                    Note("Điểm trùng đỉnh");
                    return;
                }

                angP2 = new XYZ(x, y, 0);
                mode = Mode.DimAngLoc;
                UpdatePrompt();
                break;

            case Mode.DimAngLoc:
            {
                // AngAt builds the dimension for this location; null leaves the mode unchanged so
                // another point can be tried.
                Dimension? g = AngAt(x, y);
                if (g == null)
                {
                    Note("Chưa dựng được kích thước góc");
                    return;
                }

                // Links are attached only for a two-line angle with both lines known: the first
                // two points are linked to angE2, and the vertex and definition points to angE1.
                if (!ang3 && angE1 != null && angE2 != null)
                {
                    DimensionAngular2Line hai = (DimensionAngular2Line)g;
                    DimLinks.Attach(
                        g,
                        [
                            DimLinks.At(angE2, hai.FirstPoint.X, hai.FirstPoint.Y, SnapKind.End),

                            DimLinks.At(angE2, hai.SecondPoint.X, hai.SecondPoint.Y, SnapKind.End),

                            DimLinks.At(angE1, hai.AngleVertex.X, hai.AngleVertex.Y, SnapKind.End),

                            DimLinks.At(angE1, hai.DefinitionPoint.X, hai.DefinitionPoint.Y, SnapKind.End)
                        ]);
                }

                // KtDims.Add returns an error text, or null on success; on error the command stays
                // at this prompt.
                string? loi = KtDims.Add(Ed, [g], "Vẽ kích thước góc");
                if (loi != null)
                {
                    Note("Chưa vẽ được kích thước: " + loi);
                    return;
                }

                // The link is registered only after the dimension has been added.
                Ed.DimLinks
                    ?.AddLink(
                        g);   // kích thước nối: ghi nhớ liên kết
                dimLast = g;
                gripsDirty = true;
                // Only the measured angle is kept from AngularGeom; it is used for the
                // confirmation text.
                DimGen.AngularGeom(
                    g,
                    out XYZ _,
                    out double _,
                    out double soDo,
                    out double _,
                    out XYZ[] _,
                    out XYZ[] _);
                Finish();
                Note("Đã vẽ kích thước góc " + DimGen.AngleText(g, soDo, DimGen.VarsOf(g)) + " (" + g.Style?.Name + ")");
                return;
            }

            case Mode.DimRadLoc:
            {
                // RadAt builds the radial dimension for the picked location, or null if it cannot.
                Dimension? r = RadAt(x, y);
                if (r == null)
                {
                    Note("Chưa dựng được kích thước");
                    return;
                }

                // The centre slot gets no source, and the second slot gets the circle or arc in
                // radSrc.
                DimLinks.Attach(
                    r,
                    [
                        null, // tâm: không gắn nguồn
                        radSrc
                    ]);
                string? loi = KtDims.Add(Ed, [r], dimKind == "RAD" ? "Vẽ kích thước bán kính" : "Vẽ kích thước đường kính");
                if (loi != null)
                {
                    Note("Chưa vẽ được kích thước: " + loi);
                    return;
                }

                Ed.DimLinks?.AddLink(r);
                dimLast = r;
                gripsDirty = true;
                string nhan = DimGen.RadialText(r, DimGen.VarsOf(r));
                Finish();
                Note("Đã vẽ kích thước " + nhan + " (" + r.Style?.Name + ") — kéo nắm chữ để dời");
                return;
            }

            case Mode.WinP1:
                // The first window corner also anchors the rubber band.
                winX0 = rbX = x;
                winY0 = rbY = y;
                mode = Mode.WinP2;
                UpdatePrompt();
                break;
            case Mode.WinP2:
                // A window with zero width or height is rejected.
                if (Math.Abs(x - winX0) < 1e-9 || Math.Abs(y - winY0) < 1e-9)
                {
                    Note("Khung bằng 0");
                    return;
                }

                {
                    // The callback and the first corner are copied out before Finish resets state.
                    // The box is normalised, so (5,1) then (2,4) yields (2,1,5,4), and return
                    // skips Refresh.
                    Action<double, double, double, double>?
                        cb = winDone;
                    double x0 = winX0, y0 = winY0;
                    winDone = null;
                    Finish();
                    cb?.Invoke(Math.Min(x0, x), Math.Min(y0, y), Math.Max(x0, x), Math.Max(y0, y));
                }       // trả khung đã chuẩn hóa cho bên hỏi
                return;

            case Mode.DimP2:
                // A second extension point equal to the first is rejected.
                if (Math.Abs(x - dimA.X) < 1e-9 && Math.Abs(y - dimA.Y) < 1e-9)
                {
                    Note("Điểm trùng gốc gióng thứ nhất");
                    return;
                }

                // The second point's source is captured so both ends of the dimension can be
                // linked.
                dimB = new XYZ(x, y, 0);
                dimSrcB = SrcHere(x, y);
                mode = Mode.DimLoc;
                UpdatePrompt();
                break;

            case Mode.DimLoc:
            {
                // DimAt builds the dimension with the line position at the clicked point; null
                // keeps the mode.
                Dimension? doan = DimAt(
                    x,
                    y);
                if (doan == null)
                {
                    Note("Chưa dựng được kích thước");
                    return;
                }

                DimLinks.Attach(
                    doan,
                    [dimSrcA, dimSrcB]
                );
                string? loi = KtDims.Add(Ed, [doan], dimKind == "LIN" ? "Vẽ kích thước" : "Vẽ kích thước nghiêng");
                if (loi != null)
                {
                    Note("Chưa vẽ được kích thước: " + loi);
                    return;
                }

                Ed.DimLinks
                    ?.AddLink(
                        doan);
                dimLast = doan;
                gripsDirty = true;
                string nhan = DimGen.TextOf(doan, doan.Measurement, DimGen.VarsOf(doan));
                Finish();
                Note("Đã vẽ kích thước " + nhan + " (" + doan.Style?.Name + ") — DCO nối tiếp, DBA cùng gốc");
                return;
            }

            case Mode.DimNext:
            {
                // In the series modes a null from DimAt is reported as a point on the previous
                // extension origin.
                Dimension? doan = DimAt(x, y);
                if (doan == null)
                {
                    Note("Điểm trùng gốc gióng trước");
                    return;
                }

                // A continued dimension links its first end to the source recorded for the
                // previous dimension; a baseline dimension reuses dimSrcBase. The second end takes
                // whatever lies under the click.
                DimLinks.Attach(
                    doan,
                    [
                        dimKind == "CONT"
                            ? Ed.DimLinks?.SrcOf(dimLast as Dimension, '4')
                            : dimSrcBase,
                        SrcHere(x, y)
                    ]);
                string? loi = KtDims.Add(Ed, [doan], dimKind == "CONT" ? "Kích thước nối tiếp" : "Kích thước cùng gốc");
                if (loi != null)
                {
                    Note("Chưa vẽ được kích thước: " + loi);
                    return;
                }

                Ed.DimLinks?.AddLink(doan);
                dimLast = doan;
                // Each dimension joins dimSeries and becomes dimLast, so the next one chains from
                // it until Enter ends the series.
                dimSeries.Add(doan);
                gripsDirty = true;
                Note("Đã vẽ kích thước " + DimGen.TextOf(doan, doan.Measurement, DimGen.VarsOf(doan)));
                UpdatePrompt();
                break; // cứ bấm tiếp; ENTER dừng
            }

            case Mode.FurnRot:
                // A click on the insertion point places the furniture unrotated; otherwise the
                // rotation is the direction from the insertion point to the click.
                if (Math.Abs(x - furnX) < 1e-9 && Math.Abs(y - furnY) < 1e-9)
                {
                    PlaceFurn(0);
                }
                else
                {
                    PlaceFurn(Math.Atan2(y - furnY, x - furnX));
                }

                return;

            case Mode.CirRadius:
            {
                // The distance is halved in diameter mode; for example, a click 10 from the centre
                // gives radius 5.
                double r = Math.Sqrt(
                               ((x - cirX) * (x - cirX)) +
                               ((y - cirY) * (y - cirY))) *
                           (cirDiam ? 0.5 : 1);
                if (r < 1e-9)
                {
                    Note("Bán kính bằng 0");
                    return;
                }

                AddCircle(r);
                return;
            }

            case Mode.ArcP1:
                arcX1 = rbX = x;
                arcY1 = rbY = y;
                mode = Mode.ArcP2;
                UpdatePrompt();
                break;

            case Mode.ArcP2:
                if (Math.Abs(x - arcX1) < 1e-9 && Math.Abs(y - arcY1) < 1e-9)
                {
                    Note("Điểm trùng điểm đầu");
                    return;
                }

                arcX2 = rbX = x;
                arcY2 = rbY = y;
                mode = Mode.ArcP3;
                UpdatePrompt();
                break;

            case Mode.ArcP3:
            {
                // Arc3 returns null for collinear points; the mode stays so only the last point is
                // picked again.
                Arc? c = DraftOps.Arc3(
                    arcX1,
                    arcY1,
                    arcX2,
                    arcY2,
                    x,
                    y);
                if (c == null)
                {
                    Note("Ba điểm thẳng hàng — chọn lại điểm cuối");
                    return;
                }

                AddNew(
                    c,
                    "Vẽ cung");
                Note("Đã vẽ cung R " + F(c.Radius));
                Finish();
                return;
            }

            case Mode.RectP1:
                rbX = x;
                rbY = y;
                mode = Mode.RectP2;
                UpdatePrompt();
                break;
            case Mode.RectP2:
            {
                // RectCorners also reports the signed side lengths; a zero side in either
                // direction is rejected.
                List<XY> bon = RectCorners(
                    rbX,
                    rbY,
                    x,
                    y,
                    out double dai,
                    out double rong);
                if (Math.Abs(dai) < 1e-9 || Math.Abs(rong) < 1e-9)
                {
                    Note("Chữ nhật bằng 0");
                    return;
                }

                // The four corners are added as one closed polyline.
                Ed.AddPolyline(bon, true);
                Ed.Rename("Vẽ chữ nhật");
                Note("Đã vẽ chữ nhật " + F(Math.Abs(dai)) + " × " + F(Math.Abs(rong)));
                Finish();
                return;
            }

            case Mode.MirP1:
                mirX1 = rbX = x;
                mirY1 = rbY = y;
                mode = Mode.MirP2;
                UpdatePrompt();
                break;
            case Mode.MirP2:
                // A second mirror point equal to the first leaves no line to mirror across, so it
                // is rejected.
                if (Math.Abs(x - mirX1) < 1e-9 && Math.Abs(y - mirY1) < 1e-9)
                {
                    Note("Điểm trùng điểm thứ nhất");
                    return;
                }

                mirX2 = x;
                mirY2 = y;
                mode = Mode.MirAsk;
                UpdatePrompt();
                break;

            case Mode.OffSide:
            {
                // If the chosen object no longer belongs to the current document, the prompt goes
                // back to picking an object.
                if (offEnt == null || offEnt.Document != Ed.Doc)
                {
                    mode = Mode.OffPick;
                    UpdatePrompt();
                    return;
                }

                // The click chooses the offset side; the result may hold several entities, which
                // are added together as one named step.
                List<Entity>? giong = DraftOps.Offset(
                    offEnt,
                    OffsetDist,
                    x,
                    y,
                    out string? loi);
                if (giong == null)
                {
                    Note("Chưa offset được: " + loi);
                    return;
                }

                Ed.AddEntities(
                    giong,
                    "Offset " + F(OffsetDist));
                Note(
                    "Đã offset " + F(OffsetDist) +
                    (giong.Count > 1
                        ? " — tự cắt nên tách thành " + giong.Count + " đường"
                        : ""));
                // After each offset the object is cleared and the prompt returns to picking, so
                // offsetting goes on until Enter.
                offEnt = null;
                mode = Mode.OffPick;
                UpdatePrompt();
                gripsDirty = true;
                break;   // cứ offset tiếp
            }

            case Mode.ColPoint:
            {
                // A null error text means the column was placed; the mode stays for more columns.
                string? loi = KtColumns.Make(Ed, Column, x, y, out Entity? _);
                Note(loi ?? "Đã đặt cột " + Column.Describe());
                gripsDirty = true;
                break;
            } // cứ bấm tiếp; ENTER dừng

            case Mode.WallNext:
                // This check and the closing check below use a 1e-6 tolerance; a click on the last
                // point is rejected.
                if (Math.Abs(x - rbX) < 1e-6 && Math.Abs(y - rbY) < 1e-6)
                {
                    Note("Điểm trùng, chọn lại");
                    return;
                } // đoạn có độ dài mới tính

                // Closing requires at least three points already; a click back on the first point
                // then builds a closed wall.
                if (wallPts.Count > 2 && Math.Abs(x - wallPts[0].X) < 1e-6 && Math.Abs(y - wallPts[0].Y) < 1e-6)
                {
                    MakeWall(true);
                    return;
                } // trùng điểm đầu ⇒ khép kín
                wallPts.Add(new XY(x, y));
                rbX = x;
                rbY = y;
                UpdatePrompt();
                break;

            case Mode.PlFirst:
                // The point list restarts with this first vertex.
                plPts.Clear();
                plPts.Add(new XY(x, y));
                rbX = x;
                rbY = y;
                mode = Mode.PlNext;
                UpdatePrompt();
                break;

            case Mode.PlNext:
                // A repeated point would add a zero-length segment, so it is rejected.
                if (Math.Abs(x - rbX) < 1e-9 && Math.Abs(y - rbY) < 1e-9)
                {
                    Note("Điểm trùng điểm trước");
                    return;
                }

                plPts.Add(new XY(x, y));
                rbX = x;
                rbY = y;
                UpdatePrompt();
                break;

            case Mode.TxtPoint:
                // txtAsk "P2" means the first point is already set and a second point is awaited
                // for the Align or Fit justification.
                if (txtAsk == "P2")
                {
                    // điểm thứ hai (Align/Fit)
                    if (Math.Abs(x - txtX) < 1e-9 && Math.Abs(y - txtY) < 1e-9)
                    {
                        Note("Điểm trùng điểm đầu");
                        return;
                    }

                    txtX2 = x;
                    txtY2 = y;
                    txtAsk = null;
                    txtHasP2 = true;
                    // Align takes its angle from the two points and reuses lastTxtH; Fit still
                    // asks for a height.
                    if (txtJust == "A")
                    {
                        txtH = lastTxtH;
                        StartContent(Math.Atan2(txtY2 - txtY, txtX2 - txtX));
                    } // Align: góc theo hai điểm
                    else
                    {
                        mode = Mode.TxtHeight;
                        UpdatePrompt();
                    }
                }
                else
                {
                    txtX = rbX = x;
                    txtY = rbY = y;
                    // The first text point opens an undo group that Finish closes.
                    Ed.Begin("Viết chữ");
                    groupOpen = true;
                    // Align and Fit stay in TxtPoint and wait for a second point; other
                    // justifications go straight to the height prompt.
                    if (txtJust == "A" || txtJust == "F")
                    {
                        txtAsk = "P2";
                        UpdatePrompt();
                    }
                    else
                    {
                        mode = Mode.TxtHeight;
                        UpdatePrompt();
                    }
                }

                break;

            case Mode.TxtHeight:
            {
                // The height is the distance from the insertion point; a zero distance is
                // rejected.
                double kc = Math.Sqrt(
                    ((x - txtX) * (x - txtX)) +
                    ((y - txtY) * (y - txtY)));
                if (kc < 1e-9)
                {
                    Note("Chiều cao bằng 0");
                    return;
                }

                txtH = kc;
                TxtAfterHeight();
                break;
            }

            case Mode.TxtRot:
                // The rotation is the direction from the insertion point to the click.
                StartContent(Math.Atan2(y - txtY, x - txtX));
                break;

            case Mode.Grip:
                // In grip editing the point goes to GripPoint.
                GripPoint(x, y);
                break;
        }

        // Reached only through break; cases that return skip this Refresh.
        Refresh();
    }

    // ===== Lệnh vẽ =====
    private void AddNew(Entity e, string name)
    {
        // Current drawing settings are applied before the entity is added, and the whole add is
        // one named step.
        Ed.ApplyCurrent(e);
        Ed.AddEntities([e], name);
        gripsDirty = true;
    }

    private void AddCircle(double r)
    {
        AddNew(new Circle { Center = new XYZ(cirX, cirY, 0), Radius = r }, "Vẽ đường tròn");
        Note("Đã vẽ đường tròn R " + F(r));
        Finish();
    }

    private void DoMirror(bool erase)
    {
        // The selection and the mirror line are copied before Finish, because Finish resets
        // cmdSel; the erase flag decides whether the originals are removed.
        List<Entity> goc = cmdSel;
        double x1 = mirX1, y1 = mirY1, x2 = mirX2, y2 = mirY2;
        Finish();
        Note(DraftOps.Mirror(
            Ed,
            goc,
            x1,
            y1,
            x2,
            y2,
            erase));
        // Any selection that remains after mirroring is cleared, and listeners are told.
        if (Ed.Selection.Count > 0)
        {
            Ed.Selection.Clear();
            SelectionChanged?.Invoke();
        }

        gripsDirty = true;
    }

    /// <summary>MATCHPROP: chép thuộc tính từ nguồn sang các đích; nguồn đã mất thì hỏi lại nguồn.</summary>
    private void ApplyMatch(IList<Entity> dsts)
    {
        // A source that was deleted or belongs to another document sends the prompt back to
        // picking a source; on success the mode stays so more targets can be picked.
        if (maSrc == null || maSrc.Document != Ed.Doc)
        {
            mode = Mode.MaSrc;
            UpdatePrompt();
            return;
        } // nguồn đã bị xóa
        Note(ModifyOps.MatchProps(Ed, maSrc, dsts));
        gripsDirty = true;
        OverlayChanged?.Invoke();
    }
}
