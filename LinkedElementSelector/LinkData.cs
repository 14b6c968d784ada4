/*
 * Names a link source by id, and ToString returns the name for display.
 */
using Autodesk.Revit.DB;

namespace LinkedElementSelector
{
    internal sealed class LinkData
    {
        public ElementId Id { get; }
        public string Name { get; }
        public bool IsCurrentFile { get; }
        public LinkData(ElementId id, string name, bool isCurrentFile = false) { Id = id; Name = name; IsCurrentFile = isCurrentFile; }
        /// <summary>
        /// The current model has no link instance, so it takes InvalidElementId as its id and is
        /// told apart by IsCurrentFile.
        /// </summary>
        public static LinkData CurrentFile() { return new LinkData(ElementId.InvalidElementId, "Current File", true); }
        public override string ToString() { return Name; }
    }
}
