// The short program that plays SolidWorks' part: it creates the in-memory SolidWorks (stubs/SolidWorks),
// loads the add-in as SolidWorks would, prints what the add-in registered and disconnects it again.
using System;
using System.Linq;
using SolidWorks.InMemory;

namespace NorroBex.Example
{
    internal static class Program
    {
        private static int Main()
        {
            var app = new SwApp();
            var addin = new SwAddin();
            bool ok = addin.ConnectToSW(app, 1);
            Console.WriteLine("ConnectToSW: " + ok);

            var cm = app.CommandManager;
            foreach (var g in cm.Groups)
            {
                Console.WriteLine($"Group {g.UserID} \"{g.Title}\" ({g.Items.Count} commands)");
                foreach (var i in g.Items)
                    Console.WriteLine($"  {i.UserID,6}  {i.Name}  [{i.CallbackFunction}]");
            }
            foreach (var t in cm.Tabs)
                Console.WriteLine($"Tab \"{t.Name}\" for document type {t.DocumentType}: {t.Boxes.Count} boxes, {t.Boxes.Sum(b => b.CommandIDs.Count)} commands");
            Console.WriteLine("Task-pane views: " + app.TaskpaneViews.Count);

            addin.DisconnectFromSW();
            Console.WriteLine($"DisconnectFromSW: {cm.Groups.Count} groups, {cm.Tabs.Count} tabs left");
            return ok ? 0 : 1;
        }
    }
}
