namespace MIDP.SheetManager.Services
{
    using System.Linq;
    using System.Reflection;
    using Autodesk.Revit.UI;

    /// <summary>
    /// Adds the Sheet Manager button to the Zalvefen tab that the other Zalvefen add-ins share.
    /// </summary>
    internal static class RibbonService
    {
        private const string TabName = "Zalvefen";
        private const string PanelName = "Zalvefen";

        internal static void Create(UIControlledApplication application)
        {
            try
            {
                application.CreateRibbonTab(TabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Another Zalvefen add-in already created the tab; it is reused.
            }

            // The panel is reused too, so the Zalvefen buttons sit side by side.
            var panel = application.GetRibbonPanels(TabName).FirstOrDefault(candidate => candidate.Name == PanelName)
                        ?? application.CreateRibbonPanel(TabName, PanelName);

            var data = new PushButtonData(
                "MIDPSheetManager",
                "MIDP\nSheet Manager",
                Assembly.GetExecutingAssembly().Location,
                typeof(OpenSheetManagerCommand).FullName)
            {
                ToolTip = "Create sheets from an MIDP workbook (.xlsx, .xlsm or .csv).",
            };

            HelpService.Attach(panel.AddItem(data), "midp-sheet-manager");
        }
    }
}
