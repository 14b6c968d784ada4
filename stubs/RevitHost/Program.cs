// Part of the Revit stand-in: plays Revit's part for one add-in, on the sample model.
//   mono RevitHost.exe <add-in dll> [<command class>] [--pick <ids>]
// It calls the add-in's OnStartup (Revit 2027) and prints the ribbon it built; a named command is
// run as a click on its button. --pick queues clicks: "id" for a host element, "linkId:id" for an
// element in a link, comma-separated. While the add-in's windows are open, raised external events
// run when idle, and each line typed on standard input clicks the button again. OnShutdown follows.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static System.Windows.Forms.Form MainWindow;

        private static bool AddinWindowsOpen()
        {
            return System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Any(form => form != MainWindow && form.Visible);
        }

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: RevitHost.exe <add-in dll> [<command class>] [--pick <ids>]");
                return 2;
            }

            var assembly = Assembly.LoadFrom(args[0]);
            var commandClass = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : null;
            var pickIndex = Array.IndexOf(args, "--pick");
            var model = SampleModel.Build();
            var ribbon = new UIControlledApplication(model.Application.VersionNumber);

            var applications = LoadableTypes(assembly)
                .Where(IsApplication)
                .Select(type => (IExternalApplication)Activator.CreateInstance(type))
                .ToList();
            foreach (var application in applications)
            {
                Console.WriteLine("OnStartup " + application.GetType().FullName + ": " + Run(() => application.OnStartup(ribbon)));
            }

            foreach (var tab in ribbon.RibbonTabNames)
            {
                foreach (var panel in ribbon.GetRibbonPanels(tab))
                {
                    foreach (var item in panel.GetItems())
                    {
                        Console.WriteLine("Ribbon " + tab + " > " + panel.Name + " > " + item.ItemText.Replace("\n", " ")
                                          + " (" + ((item as PushButton)?.ClassName ?? "") + "): " + item.ToolTip);
                    }
                }
            }

            if (commandClass != null)
            {
                if (pickIndex >= 0 && pickIndex + 1 < args.Length)
                {
                    foreach (var pick in args[pickIndex + 1].Split(','))
                    {
                        model.UIDocument.Selection.QueuePick(ToReference(model.Document, pick.Trim()));
                    }
                }

                // Revit's main window, which owns the add-in's windows; it is never shown.
                MainWindow = new System.Windows.Forms.Form { Text = "Revit", ShowInTaskbar = false };
                model.UIApplication.MainWindowHandle = MainWindow.Handle;
                var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(commandClass, true));
                Click(command, model);
                ExternalEvent.RunPending(model.UIApplication);
                if (AddinWindowsOpen())
                {
                    RunIdleLoop(command, model);
                }
            }

            foreach (var application in applications)
            {
                Console.WriteLine("OnShutdown " + application.GetType().FullName + ": " + Run(() => application.OnShutdown(ribbon)));
            }

            return 0;
        }

        private static void Click(IExternalCommand command, SampleModel model)
        {
            var message = string.Empty;
            var result = Run(() => command.Execute(new ExternalCommandData(model.UIApplication), ref message, new ElementSet()));
            Console.WriteLine("Execute " + command.GetType().FullName + ": " + result + (message.Length > 0 ? " - " + message : ""));
        }

        /// <summary>
        /// Revit's idle time: raised external events run until the add-in's last window closes.
        /// </summary>
        private static void RunIdleLoop(IExternalCommand command, SampleModel model)
        {
            var clicks = 0;
            var input = new Thread(() =>
            {
                while (Console.ReadLine() != null) Interlocked.Increment(ref clicks);
            }) { IsBackground = true };
            input.Start();

            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                ExternalEvent.RunPending(model.UIApplication);
                if (Interlocked.Exchange(ref clicks, 0) > 0) Click(command, model);
                if (!AddinWindowsOpen()) System.Windows.Forms.Application.ExitThread();
            };
            timer.Start();
            System.Windows.Forms.Application.Run();
            timer.Dispose();
        }

        /// <summary>
        /// Types that can't load here (WPF types under Mono) are left out.
        /// </summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(type => type != null).ToArray();
            }
        }

        private static bool IsApplication(Type type)
        {
            try
            {
                return typeof(IExternalApplication).IsAssignableFrom(type) && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        private static string Run(Func<Result> call)
        {
            try
            {
                return call().ToString();
            }
            catch (Exception exception)
            {
                return "failed - " + exception.GetType().Name + ": " + exception.Message;
            }
        }

        private static Reference ToReference(Document document, string pick)
        {
            var parts = pick.Split(':');
            if (parts.Length == 1) return new Reference(document.GetElement(new ElementId(long.Parse(parts[0]))));
            var link = (RevitLinkInstance)document.GetElement(new ElementId(long.Parse(parts[0])));
            return new Reference(link.GetLinkDocument().GetElement(new ElementId(long.Parse(parts[1])))).CreateLinkReference(link);
        }
    }
}
