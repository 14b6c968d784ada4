/*
 * Immutable record of one element: its id plus family, type, level and mark text, set once in the
 * constructor and read-only after that.
 */
using Autodesk.Revit.DB;

namespace LinkedElementSelector
{
    internal sealed class EntryData
    {
        public ElementId Id { get; }
        public string Family { get; }
        public string TypeName { get; }
        public string Level { get; }
        public string Mark { get; }
        public EntryData(ElementId id, string family, string typeName, string level, string mark)
        {
            Id = id;
            Family = family;
            TypeName = typeName;
            Level = level;
            Mark = mark;
        }
    }
}
