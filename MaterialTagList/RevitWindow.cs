/*
 * Wraps Revit's main window handle as a WinForms owner for dialogs. If reading the handle throws,
 * a zero handle is used instead.
 */
using System;
using Autodesk.Revit.UI;

namespace MaterialTagList
{
    internal sealed class RevitWindow : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; }

        private RevitWindow(IntPtr handle)
        {
            Handle = handle;
        }

        public static RevitWindow From(UIApplication application)
        {
            try
            {
                return new RevitWindow(application.MainWindowHandle);
            }
            catch
            {
                return new RevitWindow(IntPtr.Zero);
            }
        }
    }
}
