/*
 * Opens a single modeless selector window from a Revit command, or brings an already open one to
 * the front. The static field tracks that window across command runs. A size and centre is
 * computed on the screen holding Revit's main window before the window is shown with that window
 * as owner.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows.Forms;

namespace LinkedElementSelector
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SelectLinkedElementsCommand : IExternalCommand
    {
        /// <summary>
        /// Shared by every run of the command; cleared only when the tracked form closes.
        /// </summary>
        private static SelectorForm? _instance;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var application = commandData.Application;
                if (application.ActiveUIDocument == null)
                {
                    TaskDialog.Show("Element Selector", "Open a Revit project first.");
                    return Result.Cancelled;
                }

                // If the window is already open (the user clicked the ribbon button twice), bring
                // it to the front instead of creating a second copy.
                if (_instance != null && !_instance.IsDisposed)
                {
                    _instance.BringToFrontFromRibbon();
                    return Result.Succeeded;
                }

                RevitBridge bridge = new RevitBridge();
                SelectorForm form = new SelectorForm(bridge);
                form.FormClosed += (_, _) =>
                {
                    // The identity check keeps a closing older form from clearing a newer
                    // instance.
                    if (ReferenceEquals(_instance, form))
                        _instance = null;
                };
                _instance = form;
                PositionOnRevitScreen(form, application);
                // The form is shown modelessly, so Execute returns while it stays open.
                form.Show(new OwnerWindow(application.MainWindowHandle));
                form.Activate();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit receives this text together with Result.Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static void PositionOnRevitScreen(SelectorForm form, UIApplication application)
        {
            IntPtr handle = application.MainWindowHandle;
            // A zero handle falls back to the primary screen.
            Screen screen = handle == IntPtr.Zero ? Screen.PrimaryScreen! : Screen.FromHandle(handle);
            System.Drawing.Rectangle area = screen.WorkingArea;

            // With a 1920x1040 working area, a 2000x900 form and an 800x600 minimum, the available
            // size is 1880x1000. The form becomes 1880x900 and sits 20 pixels in from the left
            // edge.
            int availableWidth = Math.Max(form.MinimumSize.Width, area.Width - 40);
            int availableHeight = Math.Max(form.MinimumSize.Height, area.Height - 40);
            int width = Math.Min(form.Width, availableWidth);
            int height = Math.Min(form.Height, availableHeight);
            if (width != form.Width || height != form.Height)
                form.Size = new System.Drawing.Size(width, height);

            form.StartPosition = FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(
                area.Left + (area.Width - form.Width) / 2,
                area.Top + (area.Height - form.Height) / 2);
        }

        /// <summary>
        /// Wraps Revit's raw window handle in the IWin32Window that Show needs as its owner.
        /// </summary>
        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }
    }
}
