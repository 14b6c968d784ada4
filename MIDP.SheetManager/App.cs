/*
 * Revit add-in entry points that open a single modeless Sheet Manager window. OnStartup cancels
 * unless Revit reports exactly version "2027"; otherwise it logs and calls RibbonService.Create.
 * OpenSheetManagerCommand's Execute hands the UI application to ShowWindow, which reuses the open
 * window or creates one owned by Revit's main window handle. ShowWindow, the window's Closed
 * handler and OnShutdown all share one static window reference, and OnShutdown closes the window
 * when Revit exits.
 */
namespace MIDP.SheetManager;

using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using MIDP.SheetManager.Infrastructure;
using MIDP.SheetManager.Services;
using MIDP.SheetManager.UI;

public class App : IExternalApplication
{
    internal const string SupportedRevitVersion = "2027";

    // The window is held by a nested class, so App itself loads where WPF is missing (Mono);
    // only the members that touch the window need WPF.
    internal static SheetManagerWindow? Window
    {
        get => OpenWindow.Current;
        private set => OpenWindow.Current = value;
    }

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            string? version = application.ControlledApplication.VersionNumber;
            // The comparison is ordinal and exact, so a null or any other version string cancels
            // startup.
            if (!string.Equals(version, SupportedRevitVersion, StringComparison.Ordinal))
            {
                AppLogger.Warn($"MIDP Sheet Manager is built for Revit {SupportedRevitVersion} only; found Revit {version}.");
                return Result.Cancelled;
            }

            AppLogger.Info($"Starting MIDP Sheet Manager {GetType().Assembly.GetName().Version}.");
            RibbonService.Create(application);
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            AppLogger.Error("The add-in could not start.", exception);
            TaskDialog.Show("MIDP Sheet Manager", $"The add-in could not start.{Environment.NewLine}{Environment.NewLine}{exception.Message}");
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        try
        {
            // Closing runs the Closed handler attached in ShowWindow, which also clears the
            // reference.
            Window?.Close();
            Window = null;
        }
        catch (Exception exception)
        {
            AppLogger.Warn($"Could not close the MIDP Sheet Manager window: {exception.Message}");
        }

        AppLogger.Info("MIDP Sheet Manager stopped.");
        return Result.Succeeded;
    }

    private static class OpenWindow
    {
        internal static SheetManagerWindow? Current;
    }

    internal static void ShowWindow(UIApplication? application)
    {
        if (application?.ActiveUIDocument is null)
        {
            TaskDialog.Show("MIDP Sheet Manager", "Open a Revit project before starting MIDP Sheet Manager.");
            return;
        }

        // A reference whose window is no longer loaded falls through, and a new window replaces
        // it.
        if (Window is not null && Window.IsLoaded)
        {
            // A minimized window is restored first so that activating it brings it into view.
            if (Window.WindowState == System.Windows.WindowState.Minimized)
            {
                Window.WindowState = System.Windows.WindowState.Normal;
            }

            Window.Activate();
            return;
        }

        try
        {
            Window = new SheetManagerWindow(application.MainWindowHandle);
            // Clearing the reference on close lets the next call build a fresh window instead of
            // reactivating a closed one.
            Window.Closed += (_, _) => Window = null;
            Window.Show();
        }
        catch (Exception exception)
        {
            AppLogger.Error("Could not open the MIDP Sheet Manager window.", exception);
            // If the constructor or Show throws, the reference is dropped so the next attempt
            // starts over.
            Window = null;
            TaskDialog.Show("MIDP Sheet Manager", $"The window could not be opened.{Environment.NewLine}{Environment.NewLine}{exception.Message}");
        }
    }
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class OpenSheetManagerCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        try
        {
            // These checks run before ShowWindow, which itself reports a missing active document
            // with a dialog.
            if (commandData is null || commandData.Application is null)
            {
                message = "Revit did not provide an application context.";
                return Result.Failed;
            }

            App.ShowWindow(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            AppLogger.Error("The MIDP command failed.", exception);
            // Any exception becomes Failed, and its text is passed back to Revit through the ref
            // message.
            message = exception.Message;
            return Result.Failed;
        }
    }
}
