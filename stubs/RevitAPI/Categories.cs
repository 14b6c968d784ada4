// Stand-in for Revit's API (Autodesk.Revit.DB categories): written from the add-ins' calls. Each
// document holds one Category per built-in category below.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Floors = -2000032,
        OST_Furniture = -2000080,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_TitleBlocks = -2000280,
        OST_StructuralColumns = -2001330,
        OST_RvtLinks = -2001352,
        OST_Sheets = -2003100,
        OST_DoorTags = -2000460,
        OST_WindowTags = -2000461,
        OST_RoomTags = -2000480,
        OST_WallTags = -2005020,
        OST_FloorTags = -2005021,
        OST_FurnitureTags = -2005022,
        OST_GenericModelTags = -2005023,
        OST_StructuralColumnTags = -2005024,
        OST_AreaTags = -2005025,
        OST_MultiCategoryTags = -2005026,
        OST_MaterialTags = -2005027,
        OST_KeynoteTags = -2005028,
    }

    public enum CategoryType
    {
        Invalid = 0,
        Model = 1,
        Annotation = 2,
        Internal = 3,
    }

    public class Category
    {
        internal Category(BuiltInCategory builtIn, string name, CategoryType type, bool allowsBoundParameters)
        {
            BuiltInCategory = builtIn;
            Id = new ElementId(builtIn);
            Name = name;
            CategoryType = type;
            AllowsBoundParameters = allowsBoundParameters;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public bool AllowsBoundParameters { get; }

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            return document.Settings.Categories.get_Item(categoryId);
        }
    }

    public class Categories : IEnumerable
    {
        /// <summary>
        /// Enumerating Categories in this stub yields only these entries, in this order. A Revit
        /// document's Categories collection holds many more.
        /// </summary>
        private static readonly (BuiltInCategory, string, CategoryType, bool)[] Table =
        {
            (BuiltInCategory.OST_Walls, "Walls", CategoryType.Model, true),
            (BuiltInCategory.OST_Doors, "Doors", CategoryType.Model, true),
            (BuiltInCategory.OST_Windows, "Windows", CategoryType.Model, true),
            (BuiltInCategory.OST_Floors, "Floors", CategoryType.Model, true),
            (BuiltInCategory.OST_Furniture, "Furniture", CategoryType.Model, true),
            (BuiltInCategory.OST_Columns, "Columns", CategoryType.Model, true),
            (BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model, true),
            (BuiltInCategory.OST_Rooms, "Rooms", CategoryType.Model, true),
            (BuiltInCategory.OST_StructuralColumns, "Structural Columns", CategoryType.Model, true),
            (BuiltInCategory.OST_RvtLinks, "RVT Links", CategoryType.Model, false),
            (BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation, false),
            (BuiltInCategory.OST_Views, "Views", CategoryType.Annotation, true),
            (BuiltInCategory.OST_TitleBlocks, "Title Blocks", CategoryType.Annotation, true),
            (BuiltInCategory.OST_Sheets, "Sheets", CategoryType.Annotation, true),
            (BuiltInCategory.OST_DoorTags, "Door Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_WindowTags, "Window Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_RoomTags, "Room Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_WallTags, "Wall Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_FloorTags, "Floor Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_FurnitureTags, "Furniture Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_GenericModelTags, "Generic Model Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_StructuralColumnTags, "Structural Column Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_AreaTags, "Area Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_MultiCategoryTags, "Multi-Category Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_MaterialTags, "Material Tags", CategoryType.Annotation, false),
            (BuiltInCategory.OST_KeynoteTags, "Keynote Tags", CategoryType.Annotation, false),
        };

        private readonly List<Category> _categories =
            Table.Select(row => new Category(row.Item1, row.Item2, row.Item3, row.Item4)).ToList();

        /// <summary>
        /// Null for a value that names no category, as for BuiltInCategory.INVALID.
        /// </summary>
        public Category get_Item(BuiltInCategory categoryId)
        {
            return _categories.FirstOrDefault(category => category.BuiltInCategory == categoryId);
        }

        public IEnumerator GetEnumerator() { return _categories.GetEnumerator(); }
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();

        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            _items.Add(category);
            return true;
        }

        public bool Contains(Category category)
        {
            return category != null && _items.Any(item => item.Id == category.Id);
        }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }
}
