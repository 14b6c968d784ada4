// Stand-in for Revit's API (Autodesk.Revit.DB.FilteredElementCollector): written from the add-ins'
// calls. Each call narrows the document's elements; a view-scoped collector keeps the elements
// owned by that view and the model elements it shows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        /// <summary>
        /// Takes every model element with no owner view, hidden or cropped, while Revit returns
        /// only the elements visible in that view.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view of this document.");
            _elements = document.Elements.Where(element => element.OwnerViewId == viewId
                || (element.OwnerViewId == ElementId.InvalidElementId
                    && !(element is ElementType)
                    && !(view is ViewSheet)
                    && element.Category?.CategoryType == CategoryType.Model));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            return Narrow(element => type.IsInstanceOfType(element));
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            return OfCategoryId(new ElementId(category));
        }

        public FilteredElementCollector OfCategoryId(ElementId categoryId)
        {
            return Narrow(element => element.Category != null && element.Category.Id == categoryId);
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            return Narrow(element => !(element is ElementType));
        }

        /// <summary>
        /// Gives every element of the document when no filter was applied, where Revit throws
        /// InvalidOperationException.
        /// </summary>
        public IList<Element> ToElements() { return _elements.ToList(); }

        public IEnumerator<Element> GetEnumerator() { return _elements.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private FilteredElementCollector Narrow(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate);
            return this;
        }
    }
}
