/*
 * Holds a success flag, a message and an optional view id; when the id is omitted it is null, not
 * InvalidElementId.
 */
using Autodesk.Revit.DB;

namespace LinkedElementSelector
{
    internal sealed class BoxResult
    {
        public bool Ok { get; }
        public string Message { get; }
        public ElementId ViewId { get; }

        public BoxResult(bool ok, string message, ElementId viewId = null)
        {
            Ok = ok;
            Message = message;
            ViewId = viewId;
        }
    }
}
