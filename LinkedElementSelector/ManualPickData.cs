/*
 * Holds one picked element, the link it came from, a source name and text fields for display.
 */
using Autodesk.Revit.DB;

namespace LinkedElementSelector
{
    internal sealed class ManualPickData
    {
        public ElementId LinkId { get; }
        public ElementId ElementId { get; }
        public string SourceName { get; }
        public string Category { get; }
        public string Family { get; }
        public string TypeName { get; }
        public string Level { get; }
        public string Mark { get; }
        /// <summary>
        /// Picks from the current model carry InvalidElementId as LinkId, which makes this false.
        /// </summary>
        public bool IsLinked { get { return LinkId != ElementId.InvalidElementId; } }
        /// <summary>
        /// Joins the raw id values with a colon: link 12 and element 345 give "12:345", and a
        /// current-model pick gives "-1:345", so the same element id from different sources gives
        /// different keys.
        /// </summary>
        public string Key { get { return LinkId.Value + ":" + ElementId.Value; } }

        public ManualPickData(ElementId linkId, ElementId elementId, string sourceName,
            string category, string family, string typeName, string level, string mark)
        {
            LinkId = linkId;
            ElementId = elementId;
            SourceName = sourceName;
            Category = category;
            Family = family;
            TypeName = typeName;
            Level = level;
            Mark = mark;
        }
    }
}
