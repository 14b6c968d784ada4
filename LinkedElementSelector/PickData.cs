/*
 * Holds a link id together with category, family and type names as text, all fixed at
 * construction.
 */
using Autodesk.Revit.DB;

namespace LinkedElementSelector
{
    internal sealed class PickData
    {
        public ElementId LinkId { get; }
        public string Category { get; }
        public string Family { get; }
        public string TypeName { get; }
        public PickData(ElementId linkId, string category, string family, string typeName)
        {
            LinkId = linkId;
            Category = category;
            Family = family;
            TypeName = typeName;
        }
    }
}
