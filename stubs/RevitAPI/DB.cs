// Stand-in for the Revit API (Revit is a host program that can't be had here): the database side of
// Autodesk.Revit.DB, with just the members that RenvoNix.App calls. A document holds its elements in
// a list; views render nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID, OST_Walls, OST_Floors, OST_Roofs, OST_Columns, OST_StructuralColumns, OST_StructuralFraming,
        OST_StructuralFoundation, OST_Doors, OST_Windows, OST_Stairs, OST_StairsRailing, OST_CurtainWallPanels,
        OST_CurtainWallMullions, OST_Furniture, OST_GenericModel, OST_Ceilings, OST_Ramps, OST_Casework,
        OST_PlumbingFixtures, OST_MechanicalEquipment, OST_SpecialityEquipment, OST_Levels, OST_Grids,
        OST_SectionBox, OST_Cameras, OST_Elev, OST_Sections, OST_ProjectBasePoint, OST_SharedBasePoint,
        OST_RoomSeparationLines, OST_Rooms, OST_MEPSpaces, OST_Lines
    }
    public enum CategoryType { Model, Annotation }

    public class ElementId
    {
        internal readonly long Value;
        internal ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = -(long)category; }
    }

    public class Category
    {
        public string Name { get; internal set; }
        public CategoryType CategoryType { get; internal set; }
        public ElementId Id { get; internal set; }
        internal BuiltInCategory BuiltIn;
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Element
    {
        internal BoundingBoxXYZ Box;
        internal string IfcType;
        public ElementId Id { get; internal set; }
        public string Name { get; set; }
        public Category Category { get; internal set; }
        /// <summary>Revit's indexed property BoundingBox[view]; the stand-in keeps one model box.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) { return Box; }
    }
    public class ElementType : Element { }
    public class Level : Element { public double Elevation { get; internal set; } }
    public class DirectShape : Element { }

    public enum ViewFamily { ThreeDimensional }
    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; internal set; } }
    public enum DisplayStyle { ShadingWithEdges }
    public enum ViewDetailLevel { Fine }

    public class View : Element
    {
        readonly HashSet<long> hidden = new HashSet<long>();
        public DisplayStyle DisplayStyle { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        /// <summary>
        /// Always true in this stub, whatever the category; Revit answers per category and view,
        /// giving false for categories that cannot be hidden there.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) { return true; }
        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) hidden.Add(categoryId.Value); else hidden.Remove(categoryId.Value); }
    }

    public class View3D : View
    {
        BoundingBoxXYZ sectionBox;
        public bool IsSectionBoxActive { get; set; }
        /// <summary>
        /// The view family type id is ignored and the view is simply added to the element list;
        /// Revit builds the view from that 3D type.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) { return document.Add(new View3D()); }
        public void SetSectionBox(BoundingBoxXYZ box) { sectionBox = box; }
    }

    public abstract class ElementFilter { internal abstract bool Passes(Element e); }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly ICollection<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = categories; }
        internal override bool Passes(Element e) { return e.Category != null && categories.Contains(e.Category.BuiltIn); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> items;
        public FilteredElementCollector(Document document) { items = document.Elements.ToList(); }
        public FilteredElementCollector OfClass(Type type) { items = items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { items = items.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { items = items.Where(filter.Passes); return this; }
        public IList<Element> ToElements() { return items.ToList(); }
        public IEnumerator<Element> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Settings
    {
        internal readonly Dictionary<BuiltInCategory, Category> ByBuiltIn = new Dictionary<BuiltInCategory, Category>();
        public IEnumerable<Category> Categories { get { return ByBuiltIn.Values; } }
    }

    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        public Settings Settings { get; private set; }
        internal Document() { Settings = new Settings(); }

        internal T Add<T>(T e) where T : Element
        {
            e.Id = new ElementId(Elements.Count + 1);
            Elements.Add(e);
            return e;
        }

        /// <summary>The category of that built-in kind, made on first use; its name is the
        /// enumeration's, split into words ("OST_StructuralColumns" is "Structural Columns").</summary>
        internal Category Category(BuiltInCategory bic, CategoryType type)
        {
            Category c;
            if (!Settings.ByBuiltIn.TryGetValue(bic, out c))
                Settings.ByBuiltIn[bic] = c = new Category {
                    BuiltIn = bic, CategoryType = type, Id = new ElementId(bic),
                    Name = System.Text.RegularExpressions.Regex.Replace(bic.ToString().Substring(4), "(?<=[a-z])(?=[A-Z])", " ") };
            return c;
        }

        /// <summary>Writes the document's levels and model elements as an IFC file.</summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            // Only FileVersion is read: WallAndColumnSplitting and ExportBaseQuantities change
            // nothing in the written file, unlike Revit's IFC export, which applies them.
            Ifc.Write(this, System.IO.Path.Combine(folder, name), options.FileVersion == IFCVersion.IFC4);
            return true;
        }

        /// <summary>The stand-in has no renderer: it writes no image.</summary>
        public void ExportImage(ImageExportOptions options) { }

        /// <summary>The stand-in keeps no file open, so closing only drops the document.</summary>
        public bool Close(bool saveModified) { return true; }
    }

    public class Transaction : IDisposable
    {
        readonly Document document;
        int mark = -1;
        public Transaction(Document document, string name) { this.document = document; }
        /// <summary>
        /// Start does not check for a transaction already open on the document; Revit refuses to
        /// start a second one.
        /// </summary>
        public void Start() { mark = document.Elements.Count; }
        public void Commit() { mark = -1; }
        /// <summary>Removes the elements that were added since Start.</summary>
        public void RollBack()
        {
            // Only elements added since Start are undone; names, boxes or hidden categories set in
            // the meantime stay, while a Revit rollback undoes every change made in the
            // transaction.
            if (mark >= 0) document.Elements.RemoveRange(mark, document.Elements.Count - mark);
            mark = -1;
        }
        public void Dispose() { RollBack(); }
    }

    public enum ExportRange { SetOfViews }
    public enum FitDirectionType { Horizontal }
    public enum ImageResolution { DPI_150 }
    public enum ImageFileType { PNG }
    public enum ZoomFitType { FitToPage }

    public class ImageExportOptions
    {
        internal IList<ElementId> Views;
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public void SetViewsAndSheets(IList<ElementId> views) { Views = views; }
    }

    public enum IFCVersion { IFC2x3CV2, IFC4 }

    public class IFCExportOptions
    {
        public IFCVersion FileVersion { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public bool ExportBaseQuantities { get; set; }
    }

    public class ModelPath { internal string Path; }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) { return new ModelPath { Path = path }; }
    }

    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets }

    public class OpenOptions { public DetachFromCentralOption DetachFromCentralOption { get; set; } }

    /// <summary>The stand-in has no worksharing: no file is workshared.</summary>
    public class BasicFileInfo
    {
        public bool IsWorkshared { get; private set; }
        public static BasicFileInfo Extract(string file) { return new BasicFileInfo(); }
    }

    public enum FailureSeverity { Warning, Error }
    public enum FailureProcessingResult { Continue }

    public class FailureMessageAccessor
    {
        internal FailureSeverity Severity;
        public FailureSeverity GetSeverity() { return Severity; }
    }

    public class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> Messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() { return Messages.ToList(); }
        public void DeleteWarning(FailureMessageAccessor message) { Messages.Remove(message); }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        internal readonly FailuresAccessor Accessor = new FailuresAccessor();
        internal FailureProcessingResult Result;
        public FailuresAccessor GetFailuresAccessor() { return Accessor; }
        public void SetProcessingResult(FailureProcessingResult result) { Result = result; }
    }
}
