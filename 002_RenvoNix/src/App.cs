/*
 * Runs one batch job inside Revit when an environment variable names an existing job file, then
 * asks Revit to exit. At startup it attaches a dialog handler and a failure handler that answer
 * prompts and drop warnings so the unattended run is not blocked, plus an Idling handler. On the
 * first idle it reads the job's key=value lines and either opens an IFC file and reports
 * statistics, or opens an RVT file, reports statistics and exports it to IFC. Either path can also
 * render a PNG view. Every step appends tab-separated lines to one shared buffer through Put, and
 * that buffer is written to the result file at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RenvoNix
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Revit stores lengths internally in feet; multiplying by this gives millimetres, e.g. 10
        /// ft * 304.8 = 3048 mm.
        /// </summary>
        const double Ft = 304.8; // feet -> mm

        string jobPath;
        /// <summary>
        /// Set on the first usable Idling call so the job runs once, even if Idling fires again
        /// before the handler is removed.
        /// </summary>
        bool started = false;
        /// <summary>
        /// Collects every result line from all steps; it is written to disk only once, at the end
        /// of OnIdling.
        /// </summary>
        readonly StringBuilder res = new StringBuilder();
        /// <summary>
        /// Each dialog ID seen during the run, reported as a comma-separated list under the
        /// "dialogs" key.
        /// </summary>
        readonly List<string> dialogs = new List<string>();

        // Các category dùng để tính hộp bao của công trình.
        static readonly BuiltInCategory[] BuildCats = new BuiltInCategory[] {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows, BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_SpecialityEquipment
        };

        public Result OnStartup(UIControlledApplication a)
        {
            // Without a readable job file no handlers are attached, so Revit runs normally.
            jobPath = Environment.GetEnvironmentVariable("LORLEFEN_REVIT_JOB");
            if (string.IsNullOrEmpty(jobPath) || !File.Exists(jobPath))
                return Result.Succeeded; // không có job: không làm gì
            a.DialogBoxShowing += OnDialog;
            a.ControlledApplication.FailuresProcessing += OnFailures;
            a.Idling += OnIdling;
            return Result.Succeeded;
        }
        public Result OnShutdown(UIControlledApplication a) { return Result.Succeeded; }

        void OnDialog(object s, DialogBoxShowingEventArgs e)
        {
            // A dialog with no ID is recorded as "?".
            dialogs.Add(e.DialogId ?? "?");
            try
            {
                // Tries three result codes in turn and stops at the first one that OverrideResult
                // accepts. Exceptions are swallowed so a dialog cannot abort the job.
                if (!e.OverrideResult(1) && !e.OverrideResult(2)) e.OverrideResult(8);
            }
            catch { }
        }

        /// <summary>
        /// Deletes only warning-severity failures; errors are left for Revit's normal handling
        /// before processing continues.
        /// </summary>
        static void OnFailures(object s, FailuresProcessingEventArgs e)
        {
            try
            {
                FailuresAccessor fa = e.GetFailuresAccessor();
                foreach (FailureMessageAccessor fm in fa.GetFailureMessages())
                    if (fm.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(fm);
                e.SetProcessingResult(FailureProcessingResult.Continue);
            }
            catch { }
        }

        void Put(string k, object v)
        {
            // The invariant culture keeps decimals written with '.'. Values that already contain a
            // tab, such as level and category lines, produce extra tab-separated fields.
            res.Append(k).Append('\t').Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        }

        void OnIdling(object s, IdlingEventArgs e)
        {
            // The job needs the UIApplication that Idling supplies as its sender; any other sender
            // is ignored.
            UIApplication uiapp = s as UIApplication;
            if (uiapp == null || started) return;
            started = true;
            uiapp.Idling -= OnIdling;

            var job = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Job lines are split at the first '='. Lines with no '=' or starting with '=' are
            // skipped, keys are case-insensitive, and a repeated key keeps its last value.
            // Example: " out = r.txt" gives out -> "r.txt".
            foreach (string line in File.ReadAllLines(jobPath, Encoding.UTF8))
            {
                int k = line.IndexOf('=');
                if (k > 0) job[line.Substring(0, k).Trim()] = line.Substring(k + 1).Trim();
            }
            string result;
            if (!job.TryGetValue("out", out result))
                result = Path.ChangeExtension(jobPath, ".ket.txt");
            var sw = Stopwatch.StartNew();
            Put("revit", uiapp.Application.VersionNumber + " " + uiapp.Application.VersionBuild);
            try
            {
                string op;
                job.TryGetValue("op", out op);
                // A missing or unknown op is reported as an error line rather than thrown.
                if (op == "ifcstats") IfcStats(uiapp.Application, job);
                else if (op == "rvt2ifc") RvtToIfc(uiapp.Application, job);
                else Put("error", "op không rõ: " + op);
            }
            catch (Exception ex)
            {
                // Any exception from the chosen operation, including a missing required job key,
                // ends up here as a single error line.
                Put("error", ex.GetType().Name + ": " + ex.Message.Replace('\n', ' '));
            }
            // The timing, dialog list and done=1 are written even after an error, so a reader of
            // the file can tell the run finished.
            Put("ms", Math.Round(sw.Elapsed.TotalMilliseconds));
            Put("dialogs", string.Join(",", dialogs.ToArray()));
            Put("done", "1");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(result));
                // Written as UTF-8 with a byte-order mark; a failure to create the folder or write
                // the file is silently ignored.
                File.WriteAllText(result, res.ToString(), new UTF8Encoding(true));
            }
            catch { }
            // Thoát Revit.
            try
            {
                // The exit is posted as a command, so it runs after this handler returns.
                uiapp.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Exit));
            }
            catch { }
        }

        // ---- thống kê ----
        void Stats(Document doc)
        {
            // Levels are emitted from lowest to highest, each with its elevation in millimetres.
            foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
                Put("level", l.Name + "\t" + Math.Round(l.Elevation * Ft));

            var cnt = new Dictionary<string, int>();
            int directshape = 0;
            double mnx = double.MaxValue, mny = mnx, mnz = mnx;
            double mxx = double.MinValue, mxy = mxx, mxz = mxx;
            // Counts every model-category instance by category name, counts DirectShape elements,
            // and merges all available bounding boxes into one overall box.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                if (e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                if (e is DirectShape) directshape++;
                string c = e.Category.Name;
                int n; cnt.TryGetValue(c, out n); cnt[c] = n + 1;
                BoundingBoxXYZ b = null;
                try { b = e.get_BoundingBox(null); } catch { }
                if (b != null)
                {
                    mnx = Math.Min(mnx, b.Min.X); mny = Math.Min(mny, b.Min.Y); mnz = Math.Min(mnz, b.Min.Z);
                    mxx = Math.Max(mxx, b.Max.X); mxy = Math.Max(mxy, b.Max.Y); mxz = Math.Max(mxz, b.Max.Z);
                }
            }
            foreach (var kv in cnt.OrderByDescending(k => k.Value))
                Put("cat", kv.Key + "\t" + kv.Value);
            Put("directshape", directshape);
            // The maximum only reaches the minimum if at least one box was merged; otherwise "box"
            // is omitted.
            if (mxx >= mnx)
                Put("box", Math.Round(mnx * Ft) + " " + Math.Round(mny * Ft) + " " + Math.Round(mnz * Ft) + " "
                    + Math.Round(mxx * Ft) + " " + Math.Round(mxy * Ft) + " " + Math.Round(mxz * Ft));

            // Hộp bao công trình (mm) và số phần tử.
            XYZ bmn, bmx;
            // A second box limited to the BuildCats categories, followed by the number of elements
            // that contributed to it.
            int b2 = BuildBox(doc, out bmn, out bmx);
            if (b2 > 0)
                Put("box_bld", Math.Round(bmn.X * Ft) + " " + Math.Round(bmn.Y * Ft) + " " + Math.Round(bmn.Z * Ft) + " "
                    + Math.Round(bmx.X * Ft) + " " + Math.Round(bmx.Y * Ft) + " " + Math.Round(bmx.Z * Ft) + " " + b2);
        }

        /// <summary>
        /// Returns how many elements in BuildCats had a bounding box. When that count is 0 both out
        /// points are null, so callers must check the count first.
        /// </summary>
        static int BuildBox(Document doc, out XYZ mn, out XYZ mx)
        {
            double ax = double.MaxValue, ay = ax, az = ax, bx = double.MinValue, by = bx, bz = bx;
            int n = 0;
            var flt = new ElementMulticategoryFilter(new List<BuiltInCategory>(BuildCats));
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(flt).ToElements())
            {
                BoundingBoxXYZ b = null;
                try { b = e.get_BoundingBox(null); } catch { }
                if (b == null) continue;
                ax = Math.Min(ax, b.Min.X); ay = Math.Min(ay, b.Min.Y); az = Math.Min(az, b.Min.Z);
                bx = Math.Max(bx, b.Max.X); by = Math.Max(by, b.Max.Y); bz = Math.Max(bz, b.Max.Z);
                n++;
            }
            mn = n > 0 ? new XYZ(ax, ay, az) : null;
            mx = n > 0 ? new XYZ(bx, by, bz) : null;
            return n;
        }

        /// <summary>
        /// Creates an isometric 3D view and exports it to the given PNG path. Nothing happens when
        /// no path is given.
        /// </summary>
        void Png(Document doc, string png)
        {
            if (string.IsNullOrEmpty(png)) return;

            // Một phối cảnh 3D iso có hộp cắt quanh công trình.
            ViewFamilyType v3 = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(q => q.ViewFamily == ViewFamily.ThreeDimensional);
            if (v3 == null) { Put("png_error", "không có kiểu khung nhìn 3D"); return; }

            View3D v;
            // The new view and its settings are committed to the open document in memory. Callers
            // close the document without saving.
            using (Transaction tx = new Transaction(doc, "Lorlefen 3D"))
            {
                tx.Start();
                v = View3D.CreateIsometric(doc, v3.Id);
                v.Name = "LORLEFEN_3D";
                v.DisplayStyle = DisplayStyle.ShadingWithEdges;
                v.DetailLevel = ViewDetailLevel.Fine;
                // Tắt mọi category không phải Model, sau đó tắt riêng các lớp
                // chỉ phù hợp bản vẽ 2D.
                foreach (Category c in doc.Settings.Categories)
                    try { if (c.CategoryType != CategoryType.Model && v.CanCategoryBeHidden(c.Id)) v.SetCategoryHidden(c.Id, true); }
                    catch { }
                // Extra categories to hide after the non-model pass, tried one by one; any that
                // cannot be hidden are skipped.
                BuiltInCategory[] hidden = new BuiltInCategory[] {
                    BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids,
                    BuiltInCategory.OST_SectionBox, BuiltInCategory.OST_Cameras,
                    BuiltInCategory.OST_Elev, BuiltInCategory.OST_Sections,
                    BuiltInCategory.OST_ProjectBasePoint, BuiltInCategory.OST_SharedBasePoint,
                    BuiltInCategory.OST_RoomSeparationLines, BuiltInCategory.OST_Rooms,
                    BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_Lines
                };
                foreach (BuiltInCategory bic in hidden)
                    try { ElementId cid = new ElementId(bic); if (v.CanCategoryBeHidden(cid)) v.SetCategoryHidden(cid, true); }
                    catch { }

                XYZ mn, mx;
                if (BuildBox(doc, out mn, out mx) > 0)
                {
                    // 1 m phần đệm; đơn vị nội bộ Revit là feet.
                    double pad = 1.0 / 0.3048;
                    try
                    {
                        v.SetSectionBox(new BoundingBoxXYZ {
                            Min = new XYZ(mn.X - pad, mn.Y - pad, mn.Z - pad),
                            Max = new XYZ(mx.X + pad, mx.Y + pad, mx.Z + pad) });
                        v.IsSectionBoxActive = true;
                    }
                    catch (Exception ex) { Put("png_note", "hộp cắt: " + ex.Message); }
                }
                tx.Commit();
            }

            string dir = Path.GetDirectoryName(png);
            // The export is given a path without an extension because Revit adds its own suffix to
            // each exported view name.
            string prefix = Path.Combine(dir, Path.GetFileNameWithoutExtension(png));
            ImageExportOptions o = new ImageExportOptions {
                ExportRange = ExportRange.SetOfViews,
                FilePath = prefix,
                FitDirection = FitDirectionType.Horizontal,
                PixelSize = 1600,
                ImageResolution = ImageResolution.DPI_150,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ZoomType = ZoomFitType.FitToPage
            };
            o.SetViewsAndSheets(new List<ElementId> { v.Id });
            doc.ExportImage(o);
            // Revit thêm hậu tố riêng cho từng view/sheet, ngay cả khi chỉ có ảnh 3D.
            string made = Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(png) + "*.png")
                .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            // The newest PNG matching the prefix is taken to be the export. It is renamed to the
            // requested path, replacing any existing file there.
            if (made != null && !string.Equals(made, png, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(png)) File.Delete(png);
                File.Move(made, png);
            }
            // Reports the path only if the file really exists at the end.
            Put("png", File.Exists(png) ? png : "(không ra ảnh)");
        }

        void IfcStats(Autodesk.Revit.ApplicationServices.Application app, Dictionary<string, string> job)
        {
            // A missing "ifc" key throws KeyNotFoundException, which OnIdling reports as an error.
            string ifc = job["ifc"];
            Put("ifc", ifc);
            Document doc = app.OpenIFCDocument(ifc);
            if (doc == null) { Put("error", "OpenIFCDocument trả null"); return; }
            Stats(doc);
            string png;
            if (job.TryGetValue("png", out png))
                try { Png(doc, png); } catch (Exception ex) { Put("png_error", ex.Message); }
            // Closed without saving, so the committed 3D view is discarded.
            try { doc.Close(false); } catch { }
        }

        void RvtToIfc(Autodesk.Revit.ApplicationServices.Application app, Dictionary<string, string> job)
        {
            // Both "rvt" and "outifc" are required; a missing key is reported by OnIdling.
            string rvt = job["rvt"], ifc = job["outifc"];
            Put("rvt", rvt);
            ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(rvt);
            OpenOptions oo = new OpenOptions();
            bool ws = false;
            // If the file header cannot be read, the model is treated as not workshared and opened
            // normally.
            try { ws = BasicFileInfo.Extract(rvt).IsWorkshared; } catch { }
            // A workshared model is opened detached from its central model, keeping its worksets.
            if (ws) oo.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
            Document doc = app.OpenDocumentFile(mp, oo);
            Put("workshared", ws ? 1 : 0);
            Stats(doc);

            string v;
            job.TryGetValue("ifcver", out v);
            IFCExportOptions o = new IFCExportOptions {
                FileVersion = (v == "4") ? IFCVersion.IFC4 : IFCVersion.IFC2x3CV2,
                WallAndColumnSplitting = false,   // giữ tường/cột nguyên khối
                ExportBaseQuantities = true
            };
            bool ok;
            using (Transaction tx = new Transaction(doc, "Lorlefen IFC"))
            {
                tx.Start();
                ok = doc.Export(Path.GetDirectoryName(ifc), Path.GetFileName(ifc), o);
                tx.RollBack();  // IFC Export có thể đòi transaction; không commit = không đổi file
                // Records the value Export returned; whether the file was actually created is
                // checked separately just below.
                Put("export", ok ? 1 : 0);
            }
            Put("outifc", File.Exists(ifc) ? ifc : "(không ra tệp)");

            string png;
            if (job.TryGetValue("png", out png))
                try { Png(doc, png); } catch (Exception ex) { Put("png_error", ex.Message); }
            // Closed without saving after the export and the optional image.
            try { doc.Close(false); } catch { }
        }
    }
}
