// Stand-in for the Revit host program: it does Revit's part and no more. It opens a model file,
// loads the add-in that the .addin manifest beside it names, creates the command class by its full
// name (the class name of the ribbon button), runs it, and saves the model when it succeeds.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: RevitHost.exe MODEL.json COMMAND_CLASS");
                return 2;
            }

            var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            UIDocument uidoc = uiapp.OpenAndActivateDocument(args[0]);

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string assemblyPath = XDocument.Load(Path.Combine(dir, "Dorridor.addin")).Descendants("Assembly").First().Value;
            Type commandType = Assembly.LoadFrom(Path.Combine(dir, assemblyPath)).GetType(args[1], true);
            var command = (IExternalCommand)Activator.CreateInstance(commandType);

            string message = "";
            Result result = command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
            Console.WriteLine(string.IsNullOrEmpty(message) ? $"Result: {result}" : $"Result: {result} ({message})");
            if (result == Result.Succeeded)
            {
                uidoc.Document.Save();
                Console.WriteLine($"Saved: {uidoc.Document.PathName}");
            }
            return result == Result.Failed ? 1 : 0;
        }
    }
}
