/*
 * Registers the add-in's ribbon button when Revit starts, and closes any open tag list window when
 * Revit shuts down. Startup calls WebView2Native.EnsureLoaded first. It then creates the tab, a
 * panel and one push button that points Revit at MaterialTagCommand in this same assembly. Any
 * exception in that sequence is shown in a dialog and returns Failed.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;

namespace MaterialTagList
{
    public class App : IExternalApplication
    {
        private const string TabName = "Material Tools";

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // This runs before any ribbon work, so if it throws, the outer catch reports it
                // and no button is created.
                WebView2Native.EnsureLoaded();

                try
                {
                    application.CreateRibbonTab(TabName);
                }
                catch
                {
                    // Fliken kan redan finnas.
                }

                var panel = application.CreateRibbonPanel(TabName, "Tag Utilities");
                var assemblyPath = Assembly.GetExecutingAssembly().Location;

                // The button binds by assembly file path and full type name, and typeof keeps that
                // name in step with the class if it is renamed.
                var data = new PushButtonData(
                    "MaterialTagListButton",
                    "Material\nTag List",
                    assemblyPath,
                    typeof(MaterialTagCommand).FullName);

                data.ToolTip = "List unique tag text values from any Revit view and tag type.";
                data.LongDescription =
                    "Opens the Material Tag List interface.\n\n" +
                    "Choose any non-template view and a tag type (material, door, " +
                    "wall, room, and more). Each matching tag text is listed once, " +
                    "in the order it was found. The model is not modified.";

                var smallIcon = ResourceImages.CreateIcon(16);
                var largeIcon = ResourceImages.CreateIcon(32);
                // CreateIcon returns null when the logo resource is missing or cannot be drawn, so
                // the button is then left without an image of that size.
                if (smallIcon != null) data.Image = smallIcon;
                if (largeIcon != null) data.LargeImage = largeIcon;

                panel.AddItem(data);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Material Tag List", "The add-in could not be initialised.\n\n" + ex);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Closes the window opened by the command so it does not outlive the Revit session.
            MaterialTagCommand.CloseIfOpen();
            return Result.Succeeded;
        }
    }
}
