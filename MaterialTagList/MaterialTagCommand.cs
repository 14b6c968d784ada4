/*
 * Opens the tag list as a web window bound to the active document, and keeps at most one instance
 * in a static field. A second run against the same document restores and activates the existing
 * window. A run against another document closes the old window and builds a new one. The field is
 * cleared both by the window's FormClosed handler and by CloseIfOpen at shutdown.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MaterialTagList
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class MaterialTagCommand : IExternalCommand
    {
        /// <summary>
        /// The single open window, or null; it is shared by Execute, the FormClosed handler and
        /// CloseIfOpen.
        /// </summary>
        private static WebDialog _openDialog;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var uiDocument = commandData?.Application?.ActiveUIDocument;
            if (uiDocument == null)
            {
                TaskDialog.Show("Material Tag List", "Open a Revit project before running this command.");
                return Result.Cancelled;
            }

            try
            {
                // Ett fönster per Revit-session.
                if (_openDialog != null && !_openDialog.IsDisposed)
                {
                    // Documents match by reference, or by title and path ignoring case, so
                    // reopening from the same project reuses the window.
                    if (SameDocument(_openDialog.Document, uiDocument.Document))
                    {
                        _openDialog.RestoreAndActivate();
                        return Result.Succeeded;
                    }

                    // A window bound to another document is closed here, and a new one is built
                    // below for the current document.
                    _openDialog.Close();
                    _openDialog = null;
                }

                var html = ViewHtml.Load();
                var dialog = new WebDialog(uiDocument.Document, html);
                _openDialog = dialog;

                // Compares the sender with the field so that a window closing late does not clear
                // the reference to a newer window that replaced it.
                dialog.FormClosed += (object sender, System.Windows.Forms.FormClosedEventArgs args) =>
                {
                    if (ReferenceEquals(_openDialog, sender))
                        _openDialog = null;
                };

                // Passes the Revit main window as owner of the dialog.
                dialog.Show(RevitWindow.From(commandData.Application));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("Material Tag List", ex.ToString());
                return Result.Failed;
            }
        }

        internal static void CloseIfOpen()
        {
            // The field is cleared before Close, so it is null even if Close throws, which the
            // empty catch then ignores during shutdown.
            var open = _openDialog;
            _openDialog = null;

            if (open != null)
            {
                try
                {
                    if (!open.IsDisposed)
                        open.Close();
                }
                catch { }
            }
        }

        private static bool SameDocument(Document a, Document b)
        {
            if (ReferenceEquals(a, b))
                return true;
            // Reached only when exactly one of the two is null after the reference check.
            if (a == null || b == null)
                return false;

            try
            {
                // A null PathName counts as empty, so two unsaved documents with the same title
                // compare equal. An exception while reading either property counts as different.
                return string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(a.PathName ?? string.Empty, b.PathName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
