/*
 * Sets, once, the ordered list of tag categories that TagCollector treats as common.
 */
using Autodesk.Revit.DB;

namespace MaterialTagList
{
    internal static partial class TagCollector
    {
        /// <summary>
        /// A static constructor runs before any member of TagCollector is first used. The list is
        /// therefore already set when any part of the partial class reads it.
        /// </summary>
        static TagCollector()
        {
            // Material, door, wall and room tags first, then the other usual tag types.
            CommonTagCategories = new[]
            {
                BuiltInCategory.OST_MaterialTags,
                BuiltInCategory.OST_DoorTags,
                BuiltInCategory.OST_WallTags,
                BuiltInCategory.OST_RoomTags,
                BuiltInCategory.OST_WindowTags,
                BuiltInCategory.OST_FloorTags,
                BuiltInCategory.OST_FurnitureTags,
                BuiltInCategory.OST_GenericModelTags,
                BuiltInCategory.OST_StructuralColumnTags,
                BuiltInCategory.OST_AreaTags,
                BuiltInCategory.OST_MultiCategoryTags,
                BuiltInCategory.OST_KeynoteTags,
            };
        }
    }
}
