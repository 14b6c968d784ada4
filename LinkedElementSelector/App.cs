/*
 * Adds one push button to a ribbon tab and a panel with the same name when Revit starts, and
 * reuses the tab and panel if they already exist. The button runs a command class from this
 * assembly and uses icons embedded in the assembly. Any error while building the ribbon shows a
 * dialog and makes startup fail.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace LinkedElementSelector
{
    public class App : IExternalApplication
    {
        private const string TabName = "Zalvefen";
        private const string PanelName = "Zalvefen";

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Creating a tab that already exists throws, so the empty catch lets startup go on
                // and reuse that tab.
                try { application.CreateRibbonTab(TabName); } catch { }
                RibbonPanel panel = application.GetRibbonPanels(TabName)
                    .FirstOrDefault(p => p.Name == PanelName);
                if (panel == null)
                    panel = application.CreateRibbonPanel(TabName, PanelName);

                // Revit loads the command from this assembly path, using the full type name passed
                // in the last argument.
                string path = Assembly.GetExecutingAssembly().Location;
                PushButtonData data = new PushButtonData(
                    "ElreRia", "Element\nSelector", path,
                    "LinkedElementSelector.SelectLinkedElementsCommand");
                data.ToolTip = "Find, select, zoom to or box elements in a loaded Revit link or in the current model.";
                BitmapImage large = ResourceImages.LoadRibbonImage(true);
                BitmapImage small = ResourceImages.LoadRibbonImage(false);
                // Either image is null when its resource is missing or cannot be read, and the
                // button is then added without that icon.
                if (large != null) data.LargeImage = large;
                if (small != null) data.Image = small;
                panel.AddItem(data);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(TabName, "The Element Selector ribbon could not be created.\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application) { return Result.Succeeded; }
    }
}
