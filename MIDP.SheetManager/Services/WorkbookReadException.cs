namespace MIDP.SheetManager.Services
{
    using System;

    /// <summary>
    /// A workbook or worksheet that cannot be used; the message is written for the user and shown
    /// on the page as is.
    /// </summary>
    internal sealed class WorkbookReadException : Exception
    {
        internal WorkbookReadException(string message)
            : base(message)
        {
        }

        internal WorkbookReadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
