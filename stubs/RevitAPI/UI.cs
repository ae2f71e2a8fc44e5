// Stand-in for the Revit API (Revit is a host program that can't be had here): the add-in side of
// Autodesk.Revit.UI, with just the members that RenvoNix.App calls. The example host in
// stubs/RevitHost creates these objects and raises their events.
using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI.Events;

[assembly: InternalsVisibleTo("RevitHost")]

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    /// <summary>An add-in that the host loads from an .addin manifest of Type="Application".</summary>
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public enum PostableCommand { Exit }

    public class RevitCommandId
    {
        internal PostableCommand Command;
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) { return new RevitCommandId { Command = command }; }
    }

    /// <summary>The running session, handed to Idling handlers as the sender.</summary>
    public class UIApplication
    {
        internal RevitCommandId Posted;
        internal UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; private set; }
        public event EventHandler<IdlingEventArgs> Idling;
        /// <summary>The command runs after the handler returns: the host reads it after each idle tick.</summary>
        public void PostCommand(RevitCommandId command) { Posted = command; }
        internal void RaiseIdling() { var h = Idling; if (h != null) h(this, new IdlingEventArgs()); }
    }

    /// <summary>The session as an add-in sees it during OnStartup.</summary>
    public class UIControlledApplication
    {
        readonly UIApplication ui;
        internal UIControlledApplication(UIApplication ui) { this.ui = ui; }
        public ApplicationServices.ControlledApplication ControlledApplication { get { return ui.Application.Controlled; } }
        /// <summary>The stand-in shows no dialogs, so this is never raised.</summary>
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        public event EventHandler<IdlingEventArgs> Idling { add { ui.Idling += value; } remove { ui.Idling -= value; } }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public string DialogId { get; internal set; }
        public bool OverrideResult(int resultCode) { return true; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    public class ControlledApplication
    {
        /// <summary>The stand-in's transactions raise no failures, so this is never raised.</summary>
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
    }

    public class Application
    {
        internal readonly ControlledApplication Controlled = new ControlledApplication();
        internal Application() { }
        public string VersionNumber { get { return "2024"; } }
        public string VersionBuild { get { return "stand-in"; } }
        /// <summary>Opens an IFC file as a new document: its storeys become levels, its building
        /// elements DirectShapes of the matching category.</summary>
        public Document OpenIFCDocument(string fileName) { return Ifc.Read(fileName); }
        /// <summary>The stand-in has no .rvt codec: a document file here is IFC STEP text, and any
        /// other file is refused.</summary>
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) { return Ifc.Read(modelPath.Path); }
    }
}
