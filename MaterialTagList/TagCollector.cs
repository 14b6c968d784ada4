/*
 * Reads views and tags from a Revit document for the web interface, and nothing here changes the
 * model. GetViews and GetActiveViewId supply the view list and a default choice. GetTagTypes
 * counts distinct tag texts per tag category in one view, and Collect returns those texts for one
 * view and category in the order found. Views and categories are passed as numeric ids and
 * resolved through FindView and GetCategory. Errors are caught throughout, so a failing view or
 * element is skipped, and a failure mid-scan keeps whatever was gathered before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MaterialTagList
{
    internal static partial class TagCollector
    {
        /// <summary>
        /// Tag categories that GetTagTypes lists whenever the document resolves them, even if the
        /// view has no tags of that kind.
        /// </summary>
        private static readonly BuiltInCategory[] CommonTagCategories;

        /// <summary>
        /// Returns every non-template view with a non-blank name, sorted by name ignoring case and
        /// then by id; a null document gives an empty list.
        /// </summary>
        public static List<ViewInfo> GetViews(Document document)
        {
            var result = new List<ViewInfo>();
            if (document == null)
                return result;

            foreach (var view in new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>())
            {
                try
                {
                    if (view.IsTemplate)
                        continue;
                    if (string.IsNullOrWhiteSpace(view.Name))
                        continue;

                    result.Add(new ViewInfo
                    {
                        Id = view.Id.Value,
                        Name = view.Name,
                        Type = view.ViewType.ToString()
                    });
                }
                catch { }
            }

            // Ties on name fall back to id, so views with equal names keep the same order across
            // calls.
            result.Sort((a, b) =>
            {
                var byName = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
                return byName != 0 ? byName : a.Id.CompareTo(b.Id);
            });

            return result;
        }

        /// <summary>
        /// Returns the active view's id, or 0 when there is none or reading it fails; FindView also
        /// treats 0 as no view.
        /// </summary>
        public static long GetActiveViewId(Document document)
        {
            try
            {
                if (document?.ActiveView == null)
                    return 0;
                return document.ActiveView.Id.Value;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Lists tag categories with the count of distinct tag texts each has in the view; an
        /// unknown view id gives an empty list.
        /// </summary>
        public static List<TagTypeInfo> GetTagTypes(Document document, long viewId)
        {
            var result = new List<TagTypeInfo>();
            var view = FindView(document, viewId);
            if (view == null)
                return result;

            var usageByCategory = new Dictionary<int, HashSet<string>>();

            try
            {
                foreach (var element in new FilteredElementCollector(document, view.Id)
                    .WhereElementIsNotElementType())
                {
                    // Keeps only the two tag classes that GetTagText reads, so other elements in
                    // the view are never counted.
                    if (!(element is IndependentTag) && !(element is SpatialElementTag))
                        continue;

                    var categoryId = GetCategoryId(element.Category);
                    if (!categoryId.HasValue)
                        continue;

                    var text = GetTagText(element);
                    if (string.IsNullOrEmpty(text))
                        continue;

                    HashSet<string> textSet;
                    if (!usageByCategory.TryGetValue(categoryId.Value, out textSet))
                    {
                        // Ordinal comparison counts texts that differ only in case separately,
                        // matching how Collect removes duplicates.
                        textSet = new HashSet<string>(StringComparer.Ordinal);
                        usageByCategory[categoryId.Value] = textSet;
                    }

                    textSet.Add(text);
                }
            }
            catch { }

            // Keyed by category id, so a common category that also appears in the view's usage is
            // listed once.
            var byId = new Dictionary<int, TagTypeInfo>();

            foreach (var common in CommonTagCategories)
            {
                var categoryId = (int)common;
                var category = GetCategory(document, common);
                if (category == null)
                    continue;

                HashSet<string> used;
                // A missing entry leaves used as null, which becomes a count of 0.
                usageByCategory.TryGetValue(categoryId, out used);

                byId[categoryId] = new TagTypeInfo
                {
                    Id = categoryId,
                    Name = category.Name,
                    Count = used != null ? used.Count : 0
                };
            }

            // Adds categories found in the view but absent from CommonTagCategories. One the
            // document cannot resolve is named "Tag type " followed by its numeric id.
            foreach (var usage in usageByCategory)
            {
                if (byId.ContainsKey(usage.Key))
                    continue;

                var category = GetCategory(document, (BuiltInCategory)usage.Key);
                byId[usage.Key] = new TagTypeInfo
                {
                    Id = usage.Key,
                    Name = category != null ? category.Name : "Tag type " + usage.Key,
                    Count = usage.Value.Count
                };
            }

            result.AddRange(byId.Values);
            result.Sort((a, b) =>
            {
                var byName = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
                return byName != 0 ? byName : a.Id.CompareTo(b.Id);
            });

            return result;
        }

        /// <summary>
        /// Returns each distinct non-empty tag text among the view's elements of the given
        /// category, in first-occurrence order. A missing view gives ViewFound false and no tags,
        /// and a null document throws.
        /// </summary>
        public static TagCollectResult Collect(Document document, long viewId, int tagCategoryId)
        {
            if (document == null) throw new ArgumentNullException("document");

            var result = new TagCollectResult();
            var view = FindView(document, viewId);
            if (view == null)
                return result;

            // Set before the name lookups, so the caller can tell an unknown view apart from a
            // view that simply has no tags.
            result.ViewFound = true;

            try
            {
                result.ViewName = view.Name;

                var category = GetCategory(document, (BuiltInCategory)tagCategoryId);
                if (category != null)
                    result.TagTypeName = category.Name;
            }
            catch { }

            // Ordinal set: "Concrete" and "concrete" are both listed, while a second "Concrete" is
            // dropped.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                var collector = new FilteredElementCollector(document, view.Id)
                    .OfCategory((BuiltInCategory)tagCategoryId)
                    .WhereElementIsNotElementType();

                foreach (var element in collector)
                {
                    var text = GetTagText(element);
                    if (string.IsNullOrEmpty(text))
                        continue;

                    // HashSet.Add returns false for a repeat, so only first occurrences are
                    // appended and the list keeps discovery order.
                    if (seen.Add(text))
                        result.Tags.Add(text);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Returns null for a null document, id 0, an id that is not a view, or any lookup error.
        /// </summary>
        private static View FindView(Document document, long viewId)
        {
            if (document == null || viewId == 0)
                return null;

            try
            {
                var element = document.GetElement(new ElementId(viewId));
                return element as View;
            }
            catch
            {
                return null;
            }
        }

        private static Category GetCategory(Document document, BuiltInCategory categoryValue)
        {
            try
            {
                return Category.GetCategory(document, categoryValue);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Narrows the long id to int to match the int keys used for categories elsewhere, and
        /// returns null when the category or its id is missing or cannot be read.
        /// </summary>
        private static int? GetCategoryId(Category category)
        {
            try
            {
                if (category == null || category.Id == null)
                    return null;

                return (int)category.Id.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the text of an IndependentTag or SpatialElementTag, or null for any other
        /// element or when reading it throws.
        /// </summary>
        private static string GetTagText(Element element)
        {
            try
            {
                var independent = element as IndependentTag;
                if (independent != null)
                    return independent.TagText;

                var spatial = element as SpatialElementTag;
                if (spatial != null)
                    return spatial.TagText;
            }
            catch { }

            return null;
        }
    }

    /// <summary>
    /// Outcome of Collect. The names default to empty strings, so callers get empty text rather
    /// than null when a lookup fails.
    /// </summary>
    internal sealed class TagCollectResult
    {
        public bool ViewFound { get; set; }
        public string ViewName { get; set; } = "";
        public string TagTypeName { get; set; } = "";
        public List<string> Tags { get; } = new List<string>();
    }

    /// <summary>
    /// One entry in the tag type list: the category id, the display name and the number of distinct
    /// texts in the chosen view.
    /// </summary>
    internal sealed class TagTypeInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }
}
