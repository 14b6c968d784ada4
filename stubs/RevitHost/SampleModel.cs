// Part of the Revit stand-in: the sample project that RevitHost opens, also used by the tests.
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>
    /// Two levels with walls and doors, a moved structural link with walls and columns, an unloaded
    /// link, plans, a 3D view, tags with repeated texts, title blocks and sheets.
    /// </summary>
    public sealed class SampleModel
    {
        public Application Application { get; private set; }
        public Document Document { get; private set; }
        public UIDocument UIDocument { get; private set; }
        public UIApplication UIApplication { get; private set; }
        public Document LinkDocument { get; private set; }
        public RevitLinkInstance Link { get; private set; }
        public ViewPlan Level1Plan { get; private set; }
        public View3D View3D { get; private set; }

        public static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            return new BoundingBoxXYZ(new XYZ(x0, y0, z0), new XYZ(x1, y1, z1));
        }

        public static SampleModel Build(string version = "2027")
        {
            var model = new SampleModel { Application = new Application(version) };
            // Revit's Document has no public constructor; this stub builds the host document
            // directly from a title and a path, and its Add method takes the place of the
            // per-class Create methods Revit uses to make elements.
            var document = model.Document = new Document(model.Application, "Sample Project", @"C:\Projects\Sample Project.rvt");

            var level1 = document.Add(new Level("Level 1"));
            var level2 = document.Add(new Level("Level 2"));
            var generic = document.Add(new WallType("Basic Wall", "Generic - 200mm"));
            var brick = document.Add(new WallType("Basic Wall", "Exterior - Brick"));
            AddWall(document, generic, level1, "W-01", Box(0, 0, 0, 40, 1, 10));
            AddWall(document, brick, level1, "W-02", Box(39, 0, 0, 40, 25, 10));
            AddWall(document, generic, level1, "W-03", Box(0, 24, 0, 40, 25, 10));
            AddWall(document, brick, level2, "W-04", Box(0, 0, 12, 40, 1, 22));

            var doorFamily = document.Add(new Family(BuiltInCategory.OST_Doors, "Single-Flush"));
            var wide = document.Add(new FamilySymbol(doorFamily, "0915 x 2134mm"));
            var narrow = document.Add(new FamilySymbol(doorFamily, "0813 x 2134mm"));
            AddInstance(document, wide, level1, "D-01", Box(5, 0, 0, 8, 1, 7));
            AddInstance(document, narrow, level1, "D-02", Box(15, 0, 0, 18, 1, 7));
            AddInstance(document, wide, level2, "D-03", Box(5, 0, 12, 8, 1, 19));

            var link = model.LinkDocument = new Document(model.Application, "Structure", @"C:\Projects\Structure.rvt");
            var linkLevel = link.Add(new Level("Level 1"));
            var concrete = link.Add(new WallType("Basic Wall", "Concrete 300"));
            AddWall(link, concrete, linkLevel, "SW-01", Box(0, 0, 0, 20, 1, 10));
            var columnFamily = link.Add(new Family(BuiltInCategory.OST_StructuralColumns, "Concrete-Rectangular-Column"));
            var small = link.Add(new FamilySymbol(columnFamily, "300 x 450mm"));
            var large = link.Add(new FamilySymbol(columnFamily, "450 x 600mm"));
            AddInstance(link, small, linkLevel, "C-01", Box(0, 0, 0, 1, 1, 10));
            AddInstance(link, small, linkLevel, "C-02", Box(10, 0, 0, 11, 1, 10));
            AddInstance(link, large, linkLevel, "C-03", Box(20, 0, 0, 22, 2, 10));
            model.Link = document.Add(new RevitLinkInstance(link, Transform.CreateTranslation(new XYZ(100, 50, 0)), "Structure.rvt : 1 : location <Not Shared>"));
            // Passing null as the linked document makes this instance report no link document,
            // which stands for an unloaded link; Revit creates link instances through
            // RevitLinkInstance.Create and not with a constructor.
            document.Add(new RevitLinkInstance(null, Transform.Identity, "MEP.rvt : 1 : location <Not Shared>"));

            document.Add(new ViewFamilyType(ViewFamily.FloorPlan, "Floor Plan"));
            document.Add(new ViewFamilyType(ViewFamily.ThreeDimensional, "3D View"));
            var plan = model.Level1Plan = document.Add(new ViewPlan(level1, "Level 1"));
            document.Add(new ViewPlan(level2, "Level 2"));
            // IsTemplate is read-only on a Revit View; this stub lets the flag be set on a new
            // plan.
            document.Add(new ViewPlan(level1, "Plan Template") { IsTemplate = true });
            model.View3D = document.Add(new View3D("{3D}"));
            foreach (var text in new[] { "D-01", "D-02", "D-01" }) document.Add(new IndependentTag(plan, BuiltInCategory.OST_DoorTags, text));
            foreach (var text in new[] { "Generic - 200mm", "Exterior - Brick", "Generic - 200mm" }) document.Add(new IndependentTag(plan, BuiltInCategory.OST_WallTags, text));
            foreach (var text in new[] { "Brick", "Concrete", "Brick", "brick" }) document.Add(new IndependentTag(plan, BuiltInCategory.OST_MaterialTags, text));
            foreach (var text in new[] { "101 Office", "102 Meeting", "101 Office" }) document.Add(new SpatialElementTag(plan, BuiltInCategory.OST_RoomTags, text));

            var titleBlocks = document.Add(new Family(BuiltInCategory.OST_TitleBlocks, "A1 Metric"));
            var a1 = document.Add(new FamilySymbol(titleBlocks, "A1"));
            document.Add(new FamilySymbol(titleBlocks, "A3", false));
            foreach (var sheet in new[] { ("A101", "Ground Floor Plan"), ("A102", "First Floor Plan"), ("A201", "Sections") })
            {
                var added = document.Add(new ViewSheet(sheet.Item1, sheet.Item2));
                // OwnerViewId is read-only in Revit, where a title block is placed on a sheet
                // through a creation call; here the instance is tied to its sheet by setting the
                // id directly.
                document.Add(new FamilyInstance(a1) { OwnerViewId = added.Id });
            }

            model.UIDocument = new UIDocument(document);
            model.UIDocument.ActiveView = model.View3D;
            model.UIDocument.ActiveView = plan;
            model.UIApplication = new UIApplication(model.Application) { ActiveUIDocument = model.UIDocument };
            return model;
        }

        private static void AddWall(Document document, WallType type, Level level, string mark, BoundingBoxXYZ box)
        {
            document.Add(new Wall(type, level) { ModelBox = box }).AddParameter("Mark", mark);
        }

        private static void AddInstance(Document document, FamilySymbol symbol, Level level, string mark, BoundingBoxXYZ box)
        {
            document.Add(new FamilyInstance(symbol, level) { ModelBox = box }).AddParameter("Mark", mark);
        }

        /// <summary>
        /// The element of this model's host or link document with the given mark.
        /// </summary>
        public Element ByMark(Document document, string mark)
        {
            return new FilteredElementCollector(document).WhereElementIsNotElementType()
                .First(element => element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == mark);
        }
    }
}
