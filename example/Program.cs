// The example start: does the CAD program's part, and no more, to run one of the plug-in's
// commands on a drawing. Usage: Example.exe DRAWING COMMAND
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LayerFilterImportExport;

namespace Example
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage : Example.exe DESSIN COMMANDE");
                return 2;
            }
            Document doc = Application.DocumentManager.Open(args[0]);
            MethodInfo command = typeof(ImportFilter).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods())
                .FirstOrDefault(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == args[1]);
            if (command == null)
            {
                Console.Error.WriteLine("Commande inconnue : " + args[1]);
                return 2;
            }
            // An instance command runs on a new object of its class, as the host creates it.
            command.Invoke(Activator.CreateInstance(command.DeclaringType), null);
            // Then the drawing is saved, as SAVE would.
            doc.Database.SaveAs(doc.Name, DwgVersion.Current);
            Console.WriteLine("Commande " + args[1] + " terminée.");
            return 0;
        }
    }
}
