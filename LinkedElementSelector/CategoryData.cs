/*
 * Pairs a category id with its name, and ToString returns the name wherever the object is turned
 * into text.
 */
using Autodesk.Revit.DB;

namespace LinkedElementSelector
{
    internal sealed class CategoryData
    {
        public ElementId Id { get; }
        public string Name { get; }
        public CategoryData(ElementId id, string name) { Id = id; Name = name; }
        public override string ToString() { return Name; }
    }
}
