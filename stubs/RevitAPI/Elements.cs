// Stand-in for Revit's API (Autodesk.Revit.DB elements and parameters): written from the add-ins'
// calls. Constructors and AddParameter build a model; the API's own setters need a transaction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        SYMBOL_NAME_PARAM = -1002002,
        SYMBOL_FAMILY_NAME_PARAM = -1002003,
        LEVEL_PARAM = -1001352,
    }

    public class Element
    {
        private static readonly Dictionary<BuiltInParameter, string> BuiltInNames = new Dictionary<BuiltInParameter, string>
        {
            { BuiltInParameter.ALL_MODEL_MARK, "Mark" },
            { BuiltInParameter.SYMBOL_NAME_PARAM, "Type Name" },
            { BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, "Family Name" },
            { BuiltInParameter.LEVEL_PARAM, "Level" },
        };

        private readonly Dictionary<string, Parameter> _parameters = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
        private readonly BuiltInCategory _category;
        private string _name;

        protected Element(BuiltInCategory category, string name)
        {
            _category = category;
            _name = name ?? string.Empty;
        }

        public ElementId Id { get; private set; } = ElementId.InvalidElementId;
        public Document Document { get; private set; }
        /// <summary>
        /// These are settable here so a model can be built. In Revit, Element.LevelId and
        /// Element.OwnerViewId are read-only.
        /// </summary>
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// The element's extent in its own document's coordinates; null when it has no geometry.
        /// </summary>
        public BoundingBoxXYZ ModelBox { get; set; }

        public Category Category
        {
            get { return Document == null ? null : Document.Settings.Categories.get_Item(_category); }
        }

        public virtual string Name
        {
            get { return _name; }
            set
            {
                var previous = _name;
                if (Document != null) Document.RecordChange(() => _name = previous);
                _name = value;
            }
        }

        internal void Attach(Document document, ElementId id)
        {
            Document = document;
            Id = id;
        }

        public virtual ElementId GetTypeId() { return ElementId.InvalidElementId; }

        /// <summary>
        /// The view argument is ignored in this stub, and every view gets a copy of ModelBox. Revit
        /// computes the box for the given view and returns the model box only when the view is
        /// null.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (ModelBox == null) return null;
            return new BoundingBoxXYZ(ModelBox.Min, ModelBox.Max) { Transform = ModelBox.Transform };
        }

        /// <summary>
        /// Only the four built-in parameters named in BuiltInNames resolve in this stub, and any
        /// other gives null. Revit returns the parameter whenever the element has it.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return BuiltInNames.TryGetValue(parameterId, out var name) ? LookupParameter(name) : null;
        }

        /// <summary>
        /// The element's own parameters, then a project parameter bound to its category: an
        /// instance binding gives it to elements, a type binding to element types.
        /// </summary>
        public Parameter LookupParameter(string name)
        {
            if (_parameters.TryGetValue(name, out var parameter)) return parameter;
            var binding = Document?.ParameterBindings.FindByName(name);
            var category = Category;
            if (binding == null || category == null || !binding.Categories.Contains(category)) return null;
            if ((binding is InstanceBinding) == (this is ElementType)) return null;
            return _parameters[name] = new Parameter(this, string.Empty);
        }

        /// <summary>
        /// Builds the model: gives the element a text parameter.
        /// </summary>
        public Element AddParameter(string name, string value)
        {
            _parameters[name] = new Parameter(this, value);
            return this;
        }
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }

    public class Parameter
    {
        private readonly Element _element;
        private string _value;

        internal Parameter(Element element, string value)
        {
            _element = element;
            _value = value;
        }

        public string AsString() { return _value; }

        public string AsValueString() { return _value; }

        /// <summary>
        /// This stub accepts any text on any parameter and always returns true. Revit's Set does
        /// not succeed on a read-only parameter or one that does not store text.
        /// </summary>
        public bool Set(string value)
        {
            var previous = _value;
            _element.Document?.RecordChange(() => _value = previous);
            _value = value;
            return true;
        }
    }

    public class ElementType : Element
    {
        public ElementType(BuiltInCategory category, string familyName, string name) : base(category, name)
        {
            AddParameter("Family Name", familyName);
            AddParameter("Type Name", name);
        }

        public virtual string FamilyName { get { return LookupParameter("Family Name").AsString(); } }
    }

    public class Family : Element
    {
        public Family(BuiltInCategory category, string name) : base(category, name) { }
    }

    public class FamilySymbol : ElementType
    {
        private bool _isActive;

        public FamilySymbol(Family family, string name, bool isActive = true)
            : base(family.Category?.BuiltInCategory ?? BuiltInCategory.INVALID, family.Name, name)
        {
            Family = family;
            _isActive = isActive;
        }

        public Family Family { get; }
        public override string FamilyName { get { return Family.Name; } }
        public bool IsActive { get { return _isActive; } }

        public void Activate()
        {
            if (_isActive) return;
            Document?.RecordChange(() => _isActive = false);
            _isActive = true;
        }
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(FamilySymbol symbol, Level level = null)
            : base(symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID, symbol.Name)
        {
            Symbol = symbol;
            if (level != null) LevelId = level.Id;
        }

        public FamilySymbol Symbol { get; }

        public override ElementId GetTypeId() { return Symbol.Id; }
    }

    public class WallType : ElementType
    {
        public WallType(string familyName, string name) : base(BuiltInCategory.OST_Walls, familyName, name) { }
    }

    public class Wall : Element
    {
        public Wall(WallType type, Level level) : base(BuiltInCategory.OST_Walls, type.Name)
        {
            WallType = type;
            LevelId = level.Id;
        }

        public WallType WallType { get; }

        public override ElementId GetTypeId() { return WallType.Id; }
    }

    public class Level : Element
    {
        public Level(string name) : base(BuiltInCategory.OST_Levels, name) { }
    }

    /// <summary>
    /// A placed link; its linked document is null while the link is unloaded.
    /// </summary>
    public class RevitLinkInstance : Element
    {
        private readonly Document _linkDocument;
        private readonly Transform _transform;

        public RevitLinkInstance(Document linkDocument, Transform transform, string name)
            : base(BuiltInCategory.OST_RvtLinks, name)
        {
            _linkDocument = linkDocument;
            _transform = transform ?? Transform.Identity;
        }

        public Document GetLinkDocument() { return _linkDocument; }

        public Transform GetTotalTransform() { return _transform; }
    }

    public class IndependentTag : Element
    {
        public IndependentTag(View ownerView, BuiltInCategory tagCategory, string tagText) : base(tagCategory, tagText)
        {
            OwnerViewId = ownerView.Id;
            TagText = tagText;
        }

        public string TagText { get; }
    }

    public class SpatialElementTag : Element
    {
        public SpatialElementTag(View ownerView, BuiltInCategory tagCategory, string tagText) : base(tagCategory, tagText)
        {
            OwnerViewId = ownerView.Id;
            TagText = tagText;
        }

        public string TagText { get; }
    }
}
