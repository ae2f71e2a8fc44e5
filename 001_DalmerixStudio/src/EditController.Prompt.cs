/*
 * Supplies the edit controller's feedback layer: colours for selection areas, the filter that
 * keeps objects out of previews, crop and underlay tests, the lazily rebuilt scene index and grip
 * cache, the per-mode command prompt, and pointer tracking. Attach resets all per-session state
 * and builds the first prompt, so it has to run before any pointer handler. OnMove is the hot
 * path: it converts screen to world coordinates and, when a point is expected, tries object snap
 * (limited to the crop box), then angle lock, ortho or tracking aids; otherwise it resolves a
 * hovered grip or entity. UpdatePrompt and Note raise StateChanged, while the pointer handlers
 * raise OverlayChanged so the host repaints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.IO;
using ACadSharp.IO.DXF;
using ACadSharp.IO.DWG;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;
public sealed partial class EditController
{
    /// <summary>
    /// Edge colour for a selection rectangle: crossing selections start from CrossingAreaColor and
    /// window selections from WindowAreaColor, and both are lightened by AreaEdgeOf.
    /// </summary>
    internal static SKColor AreaEdge(bool crossing)
    {
        return AreaEdgeOf(crossing ? CrossingAreaColor : WindowAreaColor);
    }
    internal static SKColor AreaFillOf(int aci, int opacity)
    {
        // The ACI index is clamped to 1..255 before the palette lookup, so 0, 256 or any
        // out-of-range value still yields a real palette colour.
        ReadOnlySpan<byte> rgb = new ACadSharp.Color((short)Math.Max(1, Math.Min(255, aci))).GetRgb();
        // Opacity is a percentage clamped to 0..100 and scaled to an alpha byte: 50 gives
        // Math.Round(127.5) = 128, and 100 gives 255.
        return new SKColor(rgb[0], rgb[1], rgb[2], (byte)Math.Round(2.55 * Math.Max(0, Math.Min(100, opacity))));
    }
    internal static SKColor AreaEdgeOf(int aci)
    {
        ReadOnlySpan<byte> rgb = new ACadSharp.Color((short)Math.Max(1, Math.Min(255, aci))).GetRgb();
        // Each channel moves 45% of the way toward white: a channel of 0 becomes 114.75, which the
        // byte cast truncates to 114, while 255 stays 255. The result is fully opaque.
        return new SKColor((byte)(rgb[0] + (255 - rgb[0]) * 0.45), (byte)(rgb[1] + (255 - rgb[1]) * 0.45), (byte)(rgb[2] + (255 - rgb[2]) * 0.45));
    }
    internal static SKColor HoverColor => HoverCol;

    /// <summary>
    /// Returns true for objects a preview must skip. The underlay-lock and crop tests apply to any
    /// entity whatever the filter. PreviewFilter is a bitmask: 1 locked layers, 2 xref inserts, 4
    /// tables, 8 MText, 16 hatches, 32 group members.
    /// </summary>
    internal bool PreviewExcluded(object o)
    {
        if (UnderlayLock && o is Entity u && IsUnderlay(u, true)) return true;
        if (Crop != null && o is Entity c && OutsideCrop(c)) return true;
        int filter = PreviewFilter;
        // A zero filter ends the test here, and objects that are not entities are never excluded.
        if (filter == 0 || o is not Entity e) return false;
        if ((filter & 1) != 0 && LayerTools.IsLocked(e)) return true;
        // Bit 2 matches inserts whose block definition is an attached or overlaid external
        // reference; an insert with no block is kept.
        if ((filter & 2) != 0 && e is Insert ins && ins.Block != null
            && (ins.Block.Flags & (BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay)) != 0) return true;
        if ((filter & 4) != 0 && e is TableEntity) return true;
        if ((filter & 8) != 0 && e is MText) return true;
        if ((filter & 16) != 0 && e is Hatch) return true;
        // Bit 32 scans every group's entity list for each tested entity, so its cost grows with
        // the number and size of groups.
        if ((filter & 32) != 0 && Ed?.Doc?.Groups != null && Ed.Doc.Groups.Any(g => g.Entities.Contains(e))) return true;
        return false;
    }

    /// <summary>
    /// Looks for an object snap within tol world units of (wx, wy) for mask om, passing the
    /// rubber-band base (rbX, rbY) when the mode has one. In model space with a crop box, a snap
    /// found outside the slightly widened box is rejected, so the cursor cannot lock onto geometry
    /// hidden by the crop.
    /// </summary>
    private bool FindSnapCrop(double wx, double wy, double tol, int om, out SnapPt s)
    {
        if (!Index.FindSnap(wx, wy, tol, om, HasRef, rbX, rbY, out s)) return false;
        double[]? c = Crop;
        // With no crop, no editor, or work in a space other than model space, the snap is accepted
        // exactly as found.
        if (c == null || Ed == null || Ed.Space != null && Ed.Space != Ed.Doc.ModelSpace) return true;
        // The margin is one millionth of the crop width, but never below 1e-6: a crop 5000 units
        // wide gives eps = 0.005. The crop is read as minX, minY, maxX, maxY.
        double eps = 1e-6 * Math.Max(1, Math.Abs(c[2] - c[0]));
        return s.X >= c[0] - eps && s.X <= c[2] + eps && s.Y >= c[1] - eps && s.Y <= c[3] + eps;
    }

    /// <summary>
    /// Test hook that exposes the cropped snap result as plain coordinates; both outputs stay 0
    /// when nothing is found or no editor is attached.
    /// </summary>
    internal bool SnapAtForTest(double wx, double wy, double tol, int om, out double sx, out double sy)
    {
        sx = sy = 0;
        if (Ed == null || !FindSnapCrop(wx, wy, tol, om, out SnapPt s)) return false;
        sx = s.X;
        sy = s.Y;
        return true;
    }

    /// <summary>
    /// Decides whether a model-space entity is hidden by the crop box. Members of CropHide are
    /// hidden outright; otherwise only the centre of the entity's bounding box is tested, so an
    /// entity crossing the edge stays visible if its centre is inside. Paper-space work, entities
    /// not owned directly by model space, and entities without a computable box are never counted
    /// as outside.
    /// </summary>
    internal bool OutsideCrop(Entity e)
    {
        double[]? c = Crop;
        if (c == null || e == null || Ed == null) return false;
        if (Ed.Space != null && Ed.Space != Ed.Doc.ModelSpace) return false;
        if (e.Owner != Ed.Doc.ModelSpace) return false;
        HashSet<object>? hide = CropHide;
        if (hide != null && hide.Contains(e)) return true;
        double[]? box = null;
        // Any exception while measuring the box is swallowed and treated as no box, which leaves
        // the entity visible.
        try { box = Ed.ModelCs?.BoxOf(e); } catch { }
        if (box == null) return false;
        // Example: box (0, 0, 10, 4) has centre (5, 2); with crop (6, 0, 20, 20), cx = 5 < 6, so
        // the entity counts as outside.
        double cx = (box[0] + box[2]) / 2, cy = (box[1] + box[3]) / 2;
        return cx < c[0] || cx > c[2] || cy < c[1] || cy > c[3];
    }

    /// <summary>
    /// An entity counts as underlay when ViewLayer rates its layer as 2. This needs UnderlayLock or
    /// anyLock, an attached editor with a non-zero Discipline, work in model space, a ViewLayer
    /// function, and direct ownership by model space. An entity with no layer is looked up under an
    /// empty name.
    /// </summary>
    internal bool IsUnderlay(Entity e, bool anyLock = false)
    {
        if (e == null || (!UnderlayLock && !anyLock) || Ed == null || Ed.Discipline == 0) return false;
        if (Ed.Space != null && Ed.Space != Ed.Doc.ModelSpace) return false;
        Func<string, int>? viewLayer = Ed.ModelCs?.ViewLayer;
        if (viewLayer == null) return false;
        if (e.Owner != Ed.Doc.ModelSpace) return false;
        return viewLayer(e.Layer?.Name ?? "") == 2;
    }

    /// <summary>
    /// Binds the controller to a new editor and view and resets all per-session state. A running
    /// script iterator is disposed, with errors ignored. The pending question and the command are
    /// dropped, the command selection is cleared, the hover caches are invalidated, grips are
    /// marked dirty, and the mode returns to Idle.
    /// </summary>
    public void Attach(CadEditor ed, ViewXf view)
    {
        if (scIt != null)
        {
            try { scIt.Dispose(); } catch { }
            scIt = null;
        }
        ask = null;
        scDef = null;
        scUsedSel = false;
        Ed = ed;
        View = view;
        index = null;
        mode = EditController.Mode.Idle;
        cmd = null;
        boxOn = false;
        hover = null;
        cmdSel.Clear();
        groupOpen = false;
        hovOwner = null;
        hovLayers = null;
        hovVer = -1;
        hovReq = null;
        hovJob++;
        gripsDirty = true;
        hoverGrip = hotGrip = null;
        lastTxtH = 0;
        Message = "";
        // Produces the Idle prompt and raises StateChanged, so hosts see the reset state.
        UpdatePrompt();
    }

    /// <summary>
    /// Spatial index used for picking and snapping. It is reused only while it belongs to the
    /// current scene, is not busy and matches scene.Version. Any version bump or scene swap
    /// rebuilds it through SceneIndex.Of on the next access. Requires Ed to be attached.
    /// </summary>
    private SceneIndex Index
    {
        get
        {
            Scene scene = Ed.Cs.Scene;
            if (index == null || index.Scene != scene || index.Busy || index.Version != scene.Version)
                index = SceneIndex.Of(scene);
            return index;
        }
    }

    /// <summary>
    /// True while the scene's background index task is still running; during that time OnMove skips
    /// both snapping and hover picking.
    /// </summary>
    private bool IndexBuilding
    {
        get
        {
            Task? t = Ed?.Cs?.Scene?.IndexTask;
            return t != null && !t.IsCompleted;
        }
    }

    /// <summary>
    /// True when the current mode expects a point. In Script mode the script decides through
    /// ScriptPointMode. Otherwise it holds for every non-idle mode except selection, text content,
    /// pick mode and the listed modes that take typed values or options.
    /// </summary>
    private bool PointMode => mode == EditController.Mode.Script ? ScriptPointMode
        : mode != EditController.Mode.Idle && mode != EditController.Mode.Select && mode != EditController.Mode.TxtContent && !PickMode && mode != EditController.Mode.MirAsk && mode != EditController.Mode.OffDist && mode != EditController.Mode.LtsVal
        && mode != EditController.Mode.FilRadius && mode != EditController.Mode.HatchPick && mode != EditController.Mode.ArType && mode != EditController.Mode.ArPolar;
    /// <summary>
    /// True when a reference point (rbX, rbY) exists for rubber-banding, angle lock and ortho. In
    /// Script mode that is the question's base; otherwise it holds for the listed modes that follow
    /// a first point.
    /// </summary>
    private bool HasRef => mode == EditController.Mode.Script ? ask != null && ask.HasBase
        : mode is EditController.Mode.Target or EditController.Mode.RotAngle or EditController.Mode.ScFactor or EditController.Mode.ScRef2 or EditController.Mode.ScNew
       or EditController.Mode.LineNext or EditController.Mode.PlNext or EditController.Mode.TxtHeight
       or EditController.Mode.TxtRot or EditController.Mode.Grip or EditController.Mode.WallNext or EditController.Mode.KwTarget or EditController.Mode.CirRadius
       or EditController.Mode.ArcP2 or EditController.Mode.ArcP3 or EditController.Mode.RectP2 or EditController.Mode.ArRect
       or EditController.Mode.MirP2 or EditController.Mode.FurnRot
       or EditController.Mode.DimP2 or EditController.Mode.WinP2
       or EditController.Mode.DimRadLoc or EditController.Mode.DimAngP1 or EditController.Mode.DimAngP2;
    /// <summary>
    /// Maps a command name to its display label and returns unknown names unchanged. A null command
    /// falls to the default arm and returns null, which concatenates as empty text.
    /// </summary>
    private static string Label(string c)
    { return c switch { "MOVE" => "DỜI", "COPY" => "CHÉP", "ERASE" => "XÓA", "LINE" => "ĐƯỜNG", "ROTATE" => "XOAY", "SCALE" => "TỈ LỆ", "PLINE" => "ĐA TUYẾN", "TEXT" => "CHỮ", "WALL" => "TƯỜNG", "NTUONG" => "NỐI TƯỜNG (NTUONG)", "TTCOT" => "CỘT CẮT TƯỜNG (TTCOT)", "MIRROR" => "GƯƠNG", "DIMLIN" => "DIM THẲNG", "DIMALI" => "DIM NGHIÊNG", "DIMCONT" => "DIM NỐI TIẾP", "DIMBASE" => "DIM CÙNG GỐC", "HATCH" => "HATCH", "EXPLODE" => "PHÁ KHỐI", "DIMRAD" => "DIM BÁN KÍNH", "DIMDIA" => "DIM ĐƯỜNG KÍNH", "DIMANG" => "DIM GÓC", "ARRAY" => "MẢNG", "MATCHPROP" => "KHỚP THUỘC TÍNH", "LTSCALE" => "TỈ LỆ KIỂU ĐƯỜNG", _ => c }; }
    /// <summary>
    /// Formats with up to three decimals in the invariant culture, whatever the OS locale: 2.5
    /// gives "2.5", 1.23456 gives "1.235" and 3.0 gives "3".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rebuilds Prompt from the mode and its state fields. With the English UI and AcadPgp on, a
    /// non-null AcadNativePrompt result wins; otherwise the switch picks the text. Modes without a
    /// case leave Prompt unchanged.
    /// </summary>
    private void UpdatePrompt()
    {
        if (Lang.En && AcadPgp.On)
        {
            string? native = AcadNativePrompt();
            if (native != null)
            {
                Prompt = native;
                StateChanged?.Invoke();
                return;
            }
        }
        switch (mode)
        {
            case EditController.Mode.Idle:
                Prompt = "Lệnh:";
                break;
            case EditController.Mode.Script:
                Prompt = ScriptPromptText();
                break;
            case EditController.Mode.MaSrc:
                Prompt = "KHỚP THUỘC TÍNH: chọn đối tượng nguồn:";
                break;
            case EditController.Mode.MaDest:
                // Names the source by its runtime type and layer, showing layer "0" when it has
                // none and "?" when no source has been picked yet.
                Prompt = "KHỚP THUỘC TÍNH (nguồn: " + (maSrc != null ? maSrc.GetType().Name + ", lớp " + (maSrc.Layer != null ? maSrc.Layer.Name : "0") : "?") + "): bấm / kéo khung chọn đối tượng đích (Enter = xong):";
                break;
            case EditController.Mode.ArType:
                Prompt = "MẢNG (" + cmdSel.Count + " đối tượng): kiểu [C = chữ nhật / T = tròn quanh tâm] <C>:";
                break;
            case EditController.Mode.ArRect:
                Prompt = "MẢNG CHỮ NHẬT " + ArRows + " hàng × " + ArCols + " cột, khoảng hàng " + F(ArDH) + " · cột " + F(ArDC) + ": H<số hàng> · C<số cột> · KH<khoảng hàng> · KC<khoảng cột> · AS liên kết <" + (ArAssoc ? "Có" : "Không") + "> · bấm điểm = chỗ ô cuối (đặt khoảng) · Enter = tạo";
                break;
            case EditController.Mode.ArCenter:
                Prompt = "MẢNG TRÒN: tâm mảng:";
                break;
            case EditController.Mode.ArPolar:
                Prompt = "MẢNG TRÒN " + ArN + " đối tượng, góc điền " + F(ArFill) + "°, " + (ArRot ? "xoay theo vòng" : "giữ hướng") + ": N<số> · A<góc điền> (360 = cả vòng, âm = thuận kim) · X đổi xoay / giữ hướng · AS liên kết <" + (ArAssoc ? "Có" : "Không") + "> · Enter = tạo";
                break;
            case EditController.Mode.Select:
                // A non-null SelOpPrompt replaces the default text. The default switches wording
                // on selRemove and shows the current Selection count.
                Prompt = Label(cmd) + ": " + (SelOpPrompt()
                    ?? (selRemove ? "bớt đối tượng" : "chọn đối tượng") + " hoặc [W khung / C chạm / F chắn / WP / CP / ALL / L cuối / P trước / R bớt / A thêm / U] (đã chọn " + Ed.Selection.Count + "; Enter = xong):");
                break;
            case EditController.Mode.Base:
                Prompt = Label(cmd) + ": điểm gốc (bấm, hoặc gõ x,y):";
                break;
            case EditController.Mode.Target:
                Prompt = Label(cmd) + ": điểm đến (bấm, gõ @dx,dy / khoảng cách; " + (cmd == "COPY" ? "Enter = xong" : "Enter = lấy điểm gốc làm độ dời") + "):";
                break;
            case EditController.Mode.RotAngle:
                Prompt = "XOAY: góc xoay (gõ độ, dương = ngược kim đồng hồ; hoặc bấm điểm):";
                break;
            case EditController.Mode.ScFactor:
                Prompt = "TỈ LỆ: hệ số hoặc [R tham chiếu] (gõ số; bấm điểm = khoảng cách tới điểm gốc):";
                break;
            case EditController.Mode.ScRef1:
                Prompt = "TỈ LỆ: chiều dài tham chiếu (gõ số, hoặc bấm điểm đầu):";
                break;
            case EditController.Mode.ScRef2:
                Prompt = "TỈ LỆ: điểm cuối của chiều dài tham chiếu:";
                break;
            case EditController.Mode.ScNew:
                Prompt = "TỈ LỆ: chiều dài mới (tham chiếu " + F(refLen) + "; gõ số, hoặc bấm điểm — khoảng cách tới điểm gốc):";
                break;
            case EditController.Mode.LineFirst:
                Prompt = "ĐƯỜNG: điểm đầu:";
                break;
            case EditController.Mode.LineNext:
                // The close option appears only once segs reaches 2.
                Prompt = "ĐƯỜNG: điểm tiếp theo hoặc [" + (segs >= 2 ? "C khép kín / " : "") + "U hoàn tác] (Enter = xong):";
                break;
            case EditController.Mode.PlFirst:
                Prompt = "ĐA TUYẾN: điểm đầu:";
                break;
            case EditController.Mode.PlNext:
                Prompt = "ĐA TUYẾN: điểm tiếp theo hoặc [C khép kín / U hoàn tác] (" + plPts.Count + " đỉnh; Enter = xong):";
                break;
            case EditController.Mode.TxtPoint:
                // txtAsk picks the sub-question of the text command: "J" justification, "S" style
                // (default is the editor's new-text style name, else Standard), "P2" baseline end
                // point; any other value asks for the insertion point.
                Prompt = txtAsk == "J" ? "CHỮ: căn lề [Left / Center / Right / Align / Middle / Fit / TL / TC / TR / ML / MC / MR / BL / BC / BR]:"
                    : txtAsk == "S" ? "CHỮ: tên kiểu chữ hoặc [?] <" + (Ed.NewTextStyle()?.Name ?? "Standard") + ">:"
                    : txtAsk == "P2" ? "CHỮ: điểm cuối đường chân chữ:"
                    : "CHỮ: điểm chèn (căn " + TxtJustName() + ") hoặc [J căn lề / S kiểu chữ]:";
                break;
            case EditController.Mode.TxtHeight:
                Prompt = "CHỮ: chiều cao <" + F(lastTxtH) + "> (gõ số, hoặc bấm điểm):";
                break;
            case EditController.Mode.TxtRot:
                Prompt = "CHỮ: góc xoay <0> (gõ độ, hoặc bấm điểm):";
                break;
            case EditController.Mode.TxtContent:
                Prompt = "CHỮ: gõ nội dung rồi Enter (dòng trống = xong):";
                break;
            case EditController.Mode.Grip:
                Prompt = GripPrompt();
                break;
            case EditController.Mode.KwBox1:
                Prompt = "KÉO TƯỜNG: góc thứ nhất của khung chọn đỉnh cần kéo:";
                break;
            case EditController.Mode.KwBox2:
                Prompt = "KÉO TƯỜNG: góc đối diện:";
                break;
            case EditController.Mode.KwBase:
                Prompt = "KÉO TƯỜNG: điểm gốc:";
                break;
            case EditController.Mode.KwTarget:
                Prompt = "KÉO TƯỜNG: điểm đến (gõ @dx,dy / khoảng cách):";
                break;
            case EditController.Mode.WallFirst:
                Prompt = "TƯỜNG: điểm đầu — " + Wall.Describe() + (KtWallTypes.AutoJoinOn ? ", tự nối" : ", không tự nối") + "  (gõ K kiểu tường · D220 dày · J căn · V15 / V15T / V15P / V0 vữa · M0..M6 vật liệu · N bật / tắt tự nối · F<tầng> · H<cao>)";
                break;
            case EditController.Mode.WallNext:
                Prompt = "TƯỜNG: điểm tiếp hoặc [C khép kín / U hoàn tác] (" + wallPts.Count + " điểm; Enter = xong) — " + Wall.Describe();
                break;
            case EditController.Mode.DoorPick:
                Prompt = "CỬA " + (DoorSample != null ? DoorSample.Name : "") + ": bấm MÉP tường phía cửa mở về (Enter = xong" + (lastDoor != null ? " · H = lật hướng mở · B = lật bản lề cửa vừa đặt" : "") + ")";
                break;
            case EditController.Mode.CirCenter:
                Prompt = "TRÒN: tâm:";
                break;
            case EditController.Mode.CirRadius:
                Prompt = cirDiam ? "TRÒN: đường kính (gõ số, hoặc bấm điểm):" : "TRÒN: bán kính hoặc [D đường kính] (gõ số, D<số>, hoặc bấm điểm):";
                break;
            case EditController.Mode.ArcP1:
                Prompt = "CUNG: điểm đầu:";
                break;
            case EditController.Mode.ArcP2:
                Prompt = "CUNG: điểm thứ hai (trên cung):";
                break;
            case EditController.Mode.ArcP3:
                Prompt = "CUNG: điểm cuối:";
                break;
            case EditController.Mode.RectP1:
                Prompt = "CHỮ NHẬT: góc thứ nhất:";
                break;
            case EditController.Mode.RectP2:
                Prompt = "CHỮ NHẬT: góc đối diện (gõ @dài,rộng):";
                break;
            case EditController.Mode.MirP1:
                Prompt = "GƯƠNG: điểm thứ nhất của đường gương (" + cmdSel.Count + " đối tượng):";
                break;
            case EditController.Mode.MirP2:
                Prompt = "GƯƠNG: điểm thứ hai của đường gương:";
                break;
            case EditController.Mode.MirAsk:
                Prompt = "GƯƠNG: xóa đối tượng gốc? [C = có / K = không] <K>:";
                break;
            case EditController.Mode.OffDist:
                Prompt = "OFFSET: khoảng cách <" + F(OffsetDist) + "> (gõ số, Enter = giữ):";
                break;
            case EditController.Mode.LtsVal:
                Prompt = "LTSCALE: tỉ lệ kiểu đường chung <" + F(Ed.Doc.Header.LineTypeScale) + "> (gõ số > 0, Enter = giữ):";
                break;
            case EditController.Mode.OffPick:
                Prompt = "OFFSET " + F(OffsetDist) + ": chọn đường cần offset (Enter = xong):";
                break;
            case EditController.Mode.OffSide:
                Prompt = "OFFSET " + F(OffsetDist) + ": bấm về phía cần offset:";
                break;
            case EditController.Mode.TrimPick:
                Prompt = "CẮT (TRIM): bấm lên phần cần cắt bỏ — mọi đường / tường là cạnh cắt (Enter = xong):";
                break;
            case EditController.Mode.ExtPick:
                Prompt = "KÉO DÀI (EXTEND): bấm gần đầu đường cần kéo dài tới đường khác (Enter = xong):";
                break;
            case EditController.Mode.FilFirst:
                Prompt = "BO GÓC (FILLET) R = " + F(FilletR) + ": chọn đường thẳng thứ nhất hoặc [R bán kính]:";
                break;
            case EditController.Mode.FilSecond:
                Prompt = "BO GÓC (FILLET) R = " + F(FilletR) + ": chọn đường thẳng thứ hai:";
                break;
            case EditController.Mode.FilRadius:
                Prompt = "BO GÓC: bán kính <" + F(FilletR) + ">:";
                break;
            case EditController.Mode.FurnPoint:
                Prompt = "CHÈN " + (FurnSample != null ? FurnSample.Name : "") + ": điểm chèn (Enter = xong):";
                break;
            case EditController.Mode.FurnRot:
                Prompt = "CHÈN " + (FurnSample != null ? FurnSample.Name : "") + ": góc xoay (bấm hướng / gõ độ, Enter = 0°):";
                break;
            case EditController.Mode.WinP1:
                Prompt = winTitle + ": góc thứ nhất của khung:";
                break;
            case EditController.Mode.WinP2:
                Prompt = winTitle + ": góc đối diện:";
                break;
            case EditController.Mode.HatchPick:
                // For a standard pattern, SOLID shows no scale or angle. For the built-in
                // materials, the gap appears only for 1..5 and the angle for any material except
                // 6. Angles are stored in radians and shown in degrees, so π/4 reads as 45°.
                Prompt = "HATCH " + (HatchStd != null
                        ? HatchStd + (HatchStd != "SOLID" ? ", tỉ lệ " + F(HatchScale) + ", góc " + F(HatchAngle * 180 / Math.PI) + "°" : "")
                        : KtPatterns.Label(HatchMat) + (HatchMat >= 1 && HatchMat <= 5 ? ", khoảng " + F(HatchGap) : "") + (HatchMat != 6 ? ", góc " + F(HatchAngle * 180 / Math.PI) + "°" : ""))
                    + (HatchAnno ? ", chú thích " + Annot.Label(DimGen.CannoScale(Ed?.Doc)) : "")
                    + ": bấm điểm trong vùng (" + hatchRegions.Count + " vùng; M<số> mẫu Dalmerix · tên mẫu .pat (ANSI31, SOLID…) · " + (HatchStd != null ? "S<tỉ lệ>" : "K<khoảng>") + " · G<góc> · AN chú thích · L danh sách · U bỏ vùng cuối · Enter = tạo)";
                break;
            case EditController.Mode.DimP1:
                Prompt = Label(cmd) + ": gốc gióng thứ nhất (Enter = chọn đoạn thẳng / cung)" + DimStyleNote();
                break;
            case EditController.Mode.DimP2:
                Prompt = Label(cmd) + ": gốc gióng thứ hai:";
                break;
            case EditController.Mode.DimLoc:
                // Only linear dimensions offer horizontal, vertical and rotated placement, with
                // the current rotation shown in degrees when dimRot is set. Every dimension kind
                // accepts a text override, echoed in quotes once given.
                Prompt = Label(cmd) + ": vị trí đường DIM" + (dimKind == "LIN" ? " (N = ngang, D = đứng, X<góc> = xoay" + (dimRot.HasValue ? ", đang " + F(dimRot.Value * 180 / Math.PI) + "°" : "") + "; " : " (") + "T<chữ> = chữ ghi đè" + (dimText != null ? " \"" + dimText + "\"" : "") + "):";
                break;
            case EditController.Mode.DimPick:
                Prompt = Label(cmd) + ": chọn đoạn thẳng / đoạn đa tuyến / cung cần ghi kích thước:";
                break;
            case EditController.Mode.DimArcPick:
                Prompt = Label(cmd) + ": chọn đường tròn / cung (hoặc đoạn cung của đa tuyến)" + DimStyleNote();
                break;
            case EditController.Mode.DimAngPick1:
                Prompt = Label(cmd) + ": chọn đường thứ nhất hoặc cung (Enter = ba điểm: đỉnh, hai điểm)" + DimStyleNote();
                break;
            case EditController.Mode.DimAngPick2:
                Prompt = Label(cmd) + ": chọn đường thứ hai:";
                break;
            case EditController.Mode.DimAngV:
                Prompt = Label(cmd) + ": đỉnh góc:";
                break;
            case EditController.Mode.DimAngP1:
                Prompt = Label(cmd) + ": điểm trên cạnh thứ nhất:";
                break;
            case EditController.Mode.DimAngP2:
                Prompt = Label(cmd) + ": điểm trên cạnh thứ hai:";
                break;
            case EditController.Mode.DimAngLoc:
                Prompt = Label(cmd) + ": vị trí cung (bấm trong góc cần ghi; T<chữ> = chữ ghi đè" + (dimText != null ? " \"" + dimText + "\"" : "") + "):";
                break;
            case EditController.Mode.DimRadLoc:
                Prompt = Label(cmd) + " R" + F(radR) + ": vị trí chữ (T<chữ> = chữ ghi đè" + (dimText != null ? " \"" + dimText + "\"" : "") + "):";
                break;
            case EditController.Mode.DimSelBase:
                Prompt = Label(cmd) + ": chọn kích thước gốc (thẳng / nghiêng):";
                break;
            case EditController.Mode.DimNext:
                Prompt = Label(cmd) + ": gốc gióng tiếp theo hoặc [U hoàn tác] (" + dimSeries.Count + " DIM; Enter = xong):";
                break;
            case EditController.Mode.ColPoint:
                Prompt = "CỘT: tâm cột (Enter = xong) — " + Column.Describe() + "  (gõ R tròn / V vuông / C chữ nhật, K<cạnh>, L<dài>, A<góc>, H0 / H1 tô)";
                break;
        }
        // Raised for every mode, including modes without a case.
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Sets the status message, with null stored as empty, and notifies listeners; Prompt is not
    /// touched.
    /// </summary>
    internal void Note(string m)
    {
        Message = m ?? "";
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Returns the cached grips while they are not marked dirty and were built for the current
    /// scene version; otherwise BuildGrips fills a new list. Setting gripsDirty, as Attach does,
    /// forces a rebuild even without a version change.
    /// </summary>
    private List<Grip> CurrentGrips()
    {
        Scene scene = Ed.Cs.Scene;
        if (!gripsDirty && grips != null && gripsVer == scene.Version) return grips;
        grips = new List<Grip>();
        gripsVer = scene.Version;
        gripsDirty = false;
        BuildGrips(grips);
        return grips;
    }

    /// <summary>
    /// Finds the grip nearest the screen point by Chebyshev distance, the larger of the horizontal
    /// and vertical pixel gaps, within GripPx * Tol. A grip at (100, 50) with the cursor at (103,
    /// 48) is 3 px away. Because the test uses &lt;=, a later grip at an equal distance replaces an
    /// earlier one.
    /// </summary>
    private Grip? GripAt(double x, double y)
    {
        Grip? best = null;
        double bestD = GripPx * Tol;
        foreach (Grip g in CurrentGrips())
        {
            double d = Math.Max(Math.Abs(View.Sx(g.X) - x), Math.Abs(View.Sy(g.Y) - y));
            if (d <= bestD) { bestD = d; best = g; }
        }
        return best;
    }

    /// <summary>
    /// Main pointer-move handler, taking screen coordinates. It saves the raw position for Refresh,
    /// converts it to world, clears the snap and tracking state, and then branches. Point-input
    /// modes snap or constrain the cursor; an active lasso drag extends the lasso; otherwise it
    /// resolves the hovered grip (Idle only) and entity. It always ends with OverlayChanged.
    /// </summary>
    public void OnMove(double x, double y)
    {
        if (Ed == null) return;
        sx = x; sy = y;
        cursorIn = true;
        double wx = View.Wx(x), wy = View.Wy(y);
        px = wx; py = wy;
        snapped = false;
        hoverGrip = null;
        polarHit = false;
        trackH = trackV = null;
        trackLines.Clear();
        // Script questions receive the raw world cursor through Track before any snapping is
        // applied.
        if (mode == EditController.Mode.Script && ask != null && ask.Track != null) ask.Track(wx, wy);
        if (PointMode)
        {
            // A one-shot osOverride mask takes priority over the persistent OsMode and enables
            // snapping even while SnapOn is off; a mask of 0 disables snapping.
            int om = osOverride ?? OsMode;
            // Dividing the pixel radius by View.K turns it into world units: SnapPx * Tol = 10 px
            // with K = 2 gives a tolerance of 5.
            if ((SnapOn || osOverride.HasValue) && om != 0 && !IndexBuilding && FindSnapCrop(wx, wy, SnapPx * Tol / View.K, om, out SnapPt s))
            {
                snapped = true;
                snap = s;
                px = s.X;
                py = s.Y;
            }
            else if (angleLock.HasValue && HasRef) ProjectRay(rbX, rbY, angleLock.Value, wx, wy);
            else if (OrthoOn && HasRef) OrthoAt(wx, wy);
            else TrackAids(wx, wy);
            DwellUpdate();
            // Entity hover highlighting is cleared while a point is expected.
            hover = null;
        }
        else if (boxOn && boxPress && pendingPick == null && (PickAuto & 4) != 0)
        {
            // Runs only during a box drag with the button held, no pick pending, and bit 4 of
            // PickAuto set.
            LassoMove(x, y);
        }
        else if (!boxOn && mode != EditController.Mode.TxtContent)
        {
            if (mode == EditController.Mode.Idle)
            {
                Grip? old = hoverGrip;
                hoverGrip = GripAt(x, y);
                if (old != hoverGrip) GripHoverChanged?.Invoke(hoverGrip);
            }
            // A cycled hover choice holds until the cursor moves more than 6 * Ui pixels
            // (Manhattan distance) from where cycling began. With Ui = 1, moves of 4 and 3 px add
            // up to 7 and drop it.
            if (cycleHover != null && Math.Abs(x - cycleSx) + Math.Abs(y - cycleSy) > 6f * Ui) cycleHover = null;
            // Entity picking is skipped while a grip is hovered, a cycled choice holds, or the
            // index is building. The hover target is the owner of the primitive that was hit.
            Prim? p = hoverGrip == null && cycleHover == null && !IndexBuilding ? Index.Pick(wx, wy, PickPx * Tol / View.K) : null;
            hover = cycleHover ?? p?.Owner;
        }
        OverlayChanged?.Invoke();
    }

    /// <summary>
    /// Clears hover state when the pointer leaves. With cursorIn false, Refresh no longer replays
    /// the last position.
    /// </summary>
    public void OnLeave()
    {
        cursorIn = false;
        hover = null;
        hoverGrip = null;
        OverlayChanged?.Invoke();
    }

    /// <summary>
    /// Replays the last pointer position so snap and hover are recomputed after scene or setting
    /// changes; with the cursor outside the view it only asks for a repaint.
    /// </summary>
    internal void Refresh()
    {
        if (cursorIn) { OnMove(sx, sy); return; }
        OverlayChanged?.Invoke();
    }
}
