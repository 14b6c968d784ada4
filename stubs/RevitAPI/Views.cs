// Stand-in for Revit's API (Autodesk.Revit.DB views and sheets): written from the add-ins' calls.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0,
        FloorPlan = 1,
        ThreeD = 4,
        DrawingSheet = 6,
    }

    public enum ViewFamily
    {
        Invalid = 0,
        ThreeDimensional = 102,
        FloorPlan = 109,
    }

    public class View : Element
    {
        private const string ProhibitedCharacters = "\\:{}[]|;<>?`~";

        protected View(ViewType viewType, string name, BuiltInCategory category = BuiltInCategory.OST_Views) : base(category, name)
        {
            ViewType = viewType;
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }

        /// <summary>
        /// Names, but for sheet names, are unique among views of the same type; none may hold
        /// Revit's prohibited characters.
        /// </summary>
        public override string Name
        {
            get { return base.Name; }
            set
            {
                CheckName(value);
                if (Document != null && !(this is ViewSheet) && Document.Elements.OfType<View>().Any(view => view != this && view.ViewType == ViewType
                        && string.Equals(view.Name, value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                }
                base.Name = value;
            }
        }

        internal static void CheckName(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(ProhibitedCharacters.ToCharArray()) >= 0)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("\"" + value + "\" is empty or holds a prohibited character (" + ProhibitedCharacters + ").");
            }
        }
    }

    public class ViewPlan : View
    {
        public ViewPlan(Level level, string name) : base(ViewType.FloorPlan, name)
        {
            LevelId = level.Id;
        }
    }

    public class View3D : View
    {
        private BoundingBoxXYZ _sectionBox;
        private bool _isSectionBoxActive;

        public View3D(string name) : base(ViewType.ThreeD, name) { }

        public bool IsSectionBoxActive
        {
            get { return _isSectionBoxActive; }
            set
            {
                var previous = _isSectionBoxActive;
                Document.RecordChange(() => _isSectionBoxActive = previous);
                _isSectionBoxActive = value;
            }
        }

        public BoundingBoxXYZ GetSectionBox() { return _sectionBox; }

        public void SetSectionBox(BoundingBoxXYZ box)
        {
            var previous = _sectionBox;
            Document.RecordChange(() => _sectionBox = previous);
            _sectionBox = box;
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            }
            var number = 1;
            while (document.Elements.OfType<View3D>().Any(view => view.Name == "3D View " + number)) number++;
            return document.Create(new View3D("3D View " + number));
        }
    }

    public class ViewSheet : View
    {
        private string _sheetNumber;

        public ViewSheet(string sheetNumber, string name) : base(ViewType.DrawingSheet, name, BuiltInCategory.OST_Sheets)
        {
            _sheetNumber = sheetNumber;
        }

        /// <summary>
        /// Unique among the document's sheets, ignoring case.
        /// </summary>
        public string SheetNumber
        {
            get { return _sheetNumber; }
            set
            {
                CheckName(value);
                if (Document.Elements.OfType<ViewSheet>().Any(sheet => sheet != this
                        && string.Equals(sheet.SheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number \"" + value + "\" is already in use.");
                }
                var previous = _sheetNumber;
                Document.RecordChange(() => _sheetNumber = previous);
                _sheetNumber = value;
            }
        }

        /// <summary>
        /// Adds a sheet with the next free number and places the (active) title block type on it.
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
            // An invalid or missing id throws in this stub; Revit's ViewSheet.Create accepts
            // ElementId.InvalidElementId and makes a sheet with no title block.
            if (symbol == null || symbol.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            }
            if (!symbol.IsActive)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The title block type is not active.");
            }
            var number = 1;
            while (document.Elements.OfType<ViewSheet>().Any(sheet => string.Equals(sheet.SheetNumber, "S" + number, StringComparison.OrdinalIgnoreCase))) number++;
            var created = document.Create(new ViewSheet("S" + number, "Unnamed"));
            document.Create(new FamilyInstance(symbol) { OwnerViewId = created.Id });
            return created;
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(ViewFamily viewFamily, string name) : base(BuiltInCategory.INVALID, viewFamily.ToString(), name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }
}
