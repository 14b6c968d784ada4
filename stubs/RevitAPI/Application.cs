// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices and Autodesk.Revit.Creation):
// written from the add-ins' calls.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Application(string versionNumber)
        {
            VersionNumber = versionNumber;
            Create = new Autodesk.Revit.Creation.Application();
        }

        public string VersionNumber { get; }
        public string SharedParametersFilename { get; set; } = string.Empty;
        public Autodesk.Revit.Creation.Application Create { get; }

        /// <summary>
        /// Null when no file is set, it is missing, or it can't be read.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile() { return DefinitionFile.Open(SharedParametersFilename); }
    }

    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber) { VersionNumber = versionNumber; }

        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() { return new CategorySet(); }

        public InstanceBinding NewInstanceBinding(CategorySet categories) { return new InstanceBinding(categories); }

        public TypeBinding NewTypeBinding(CategorySet categories) { return new TypeBinding(categories); }
    }
}
