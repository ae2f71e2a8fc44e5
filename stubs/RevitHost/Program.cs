// Example Revit host for the Revit API stand-in (Revit is a host program that can't be had here). It
// does the host's part for an add-in and no more: reads the .addin manifests of its version, loads
// each Application add-in's assembly, creates FullClassName, calls OnStartup, raises Idling with the
// UIApplication until a posted Exit command, then calls OnShutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using Autodesk.Revit.UI;

namespace RevitHost
{
    static class Program
    {
        static int Main()
        {
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            var controlled = new UIControlledApplication(ui);
            var apps = new List<IExternalApplication>();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", ui.Application.VersionNumber);
            if (Directory.Exists(dir))
                foreach (string manifest in Directory.GetFiles(dir, "*.addin"))
                {
                    var xml = new XmlDocument();
                    xml.Load(manifest);
                    foreach (XmlElement a in xml.SelectNodes("/RevitAddIns/AddIn[@Type='Application']"))
                        try
                        {
                            // A relative Assembly path is taken from the manifest's folder.
                            string asm = Path.Combine(dir, a["Assembly"].InnerText.Trim());
                            var app = (IExternalApplication)Assembly.LoadFrom(asm).CreateInstance(a["FullClassName"].InnerText.Trim(), false);
                            app.OnStartup(controlled);
                            apps.Add(app);
                        }
                        catch (Exception ex) { Console.Error.WriteLine("add-in " + manifest + ": " + ex.Message); }
                }
            while (ui.Posted == null || ui.Posted.Command != PostableCommand.Exit)
            {
                ui.RaiseIdling();
                Thread.Sleep(100);
            }
            foreach (var app in apps) app.OnShutdown(controlled);
            return 0;
        }
    }
}
