namespace MIDP.SheetManager.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;
    using MIDP.SheetManager.Infrastructure;
    using MIDP.SheetManager.Models;

    internal sealed class ParameterCreateResult
    {
        internal bool Success { get; set; }

        internal bool Created { get; set; }

        /// <summary>
        /// Human-readable, localisable description of the outcome.
        /// </summary>
        internal string Message { get; set; } = string.Empty;
    }

    internal static class ParameterService
    {
        private const string SharedParameterGroupName = "MIDP Sheet Manager";

        internal static ParameterBindingKind GetSheetBindingKind(Document document, string parameterName)
        {
            if (document is null || string.IsNullOrWhiteSpace(parameterName))
            {
                return ParameterBindingKind.None;
            }

            var sheetCategory = document.Settings.Categories.get_Item(BuiltInCategory.OST_Sheets);
            if (sheetCategory is null)
            {
                return ParameterBindingKind.None;
            }

            var iterator = document.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (!(iterator.Key is Definition definition) ||
                    !string.Equals(definition.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var binding = document.ParameterBindings[definition];
                if (binding is InstanceBinding instanceBinding &&
                    instanceBinding.Categories.Contains(sheetCategory))
                {
                    return ParameterBindingKind.Instance;
                }

                if (binding is TypeBinding typeBinding &&
                    typeBinding.Categories.Contains(sheetCategory))
                {
                    return ParameterBindingKind.Type;
                }
            }

            try
            {
                var existingParameter = new FilteredElementCollector(document)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .FirstOrDefault(candidate => candidate.LookupParameter(parameterName) is not null);

                if (existingParameter is not null)
                {
                    return ParameterBindingKind.Unknown;
                }
            }
            catch (Exception exception)
            {
                AppLogger.Warn("Could not inspect sheet parameters: " + exception.Message);
            }

            return ParameterBindingKind.None;
        }

        internal static ParameterCreateResult EnsureSheetTextParameter(Document document, string parameterName)
        {
            if (document is null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (string.IsNullOrWhiteSpace(parameterName))
            {
                throw new ArgumentException("A parameter name is required.", nameof(parameterName));
            }

            var existingKind = GetSheetBindingKind(document, parameterName);
            if (existingKind == ParameterBindingKind.Instance)
            {
                return new ParameterCreateResult
                {
                    Success = true,
                    Created = false,
                    Message = parameterName + " already exists as an instance project parameter.",
                };
            }

            if (existingKind == ParameterBindingKind.Type)
            {
                return new ParameterCreateResult
                {
                    Success = false,
                    Created = false,
                    Message = parameterName + " exists as a type parameter. Convert it to an instance parameter before writing values.",
                };
            }

            if (existingKind == ParameterBindingKind.Unknown)
            {
                return new ParameterCreateResult
                {
                    Success = false,
                    Created = false,
                    Message = parameterName + " is visible on sheets, but its binding type could not be determined. It will not be changed.",
                };
            }

            var application = document.Application;
            var previousFile = application.SharedParametersFilename;
            DefinitionFile? definitionFile = null;

            try
            {
                var sharedParameterPath = GetSharedParameterFilePath();
                definitionFile = OpenDefinitionFile(application, sharedParameterPath);
                var group = GetOrCreateGroup(definitionFile);

                var definition = FindDefinition(definitionFile, parameterName);
                var createdDefinition = false;
                if (definition is null)
                {
                    var options = new ExternalDefinitionCreationOptions(parameterName, SpecTypeId.String.Text)
                    {
                        Description = "Sheet discipline used to organise sheets created by MIDP Sheet Manager.",
                        UserModifiable = true,
                        Visible = true,
                        HideWhenNoValue = false,
                    };

                    definition = group.Definitions.Create(options) as ExternalDefinition;
                    createdDefinition = definition is not null;
                }

                if (definition is null)
                {
                    return new ParameterCreateResult
                    {
                        Success = false,
                        Created = false,
                        Message = "The shared parameter definition could not be created.",
                    };
                }

                var sheetCategory = document.Settings.Categories.get_Item(BuiltInCategory.OST_Sheets);
                if (sheetCategory is null)
                {
                    return new ParameterCreateResult
                    {
                        Success = false,
                        Created = false,
                        Message = "The Sheets category is not available in this document.",
                    };
                }

                var categories = application.Create.NewCategorySet();
                categories.Insert(sheetCategory);
                var newBinding = application.Create.NewInstanceBinding(categories);

                bool boundChanged;
                if (document.ParameterBindings.Contains(definition))
                {
                    if (!(document.ParameterBindings[definition] is InstanceBinding existingBinding))
                    {
                        return new ParameterCreateResult
                        {
                            Success = false,
                            Created = false,
                            Message = parameterName + " is already bound as a type parameter to other categories and cannot be added to sheets automatically.",
                        };
                    }

                    existingBinding.Categories.Insert(sheetCategory);
                    boundChanged = document.ParameterBindings.ReInsert(definition, existingBinding, GroupTypeId.IdentityData);
                }
                else
                {
                    boundChanged = document.ParameterBindings.Insert(definition, newBinding, GroupTypeId.IdentityData);
                }

                document.Regenerate();

                var finalKind = GetSheetBindingKind(document, parameterName);
                if (!boundChanged && finalKind != ParameterBindingKind.Instance)
                {
                    return new ParameterCreateResult
                    {
                        Success = false,
                        Created = createdDefinition,
                        Message = "Revit did not accept the new project parameter binding.",
                    };
                }

                if (finalKind != ParameterBindingKind.Instance)
                {
                    return new ParameterCreateResult
                    {
                        Success = false,
                        Created = createdDefinition,
                        Message = "The parameter was created but could not be bound to sheets as an instance parameter.",
                    };
                }

                AppLogger.Info("Created sheet parameter '" + parameterName + "'.");

                return new ParameterCreateResult
                {
                    Success = true,
                    Created = createdDefinition,
                    Message = createdDefinition
                        ? "Created the Sheet Discipline project parameter."
                        : "Bound the existing Sheet Discipline definition to sheets.",
                };
            }
            catch (Exception exception)
            {
                AppLogger.Error("Could not create the sheet parameter.", exception);
                return new ParameterCreateResult
                {
                    Success = false,
                    Created = false,
                    Message = "Could not create " + parameterName + ": " + exception.Message,
                };
            }
            finally
            {
                if (definitionFile is not null)
                {
                    try
                    {
                        definitionFile.Dispose();
                    }
                    catch
                    {
                    }
                }

                RestoreSharedParameterFile(application, previousFile);
            }
        }

        internal static string GetStatusText(ParameterBindingKind kind)
        {
            switch (kind)
            {
                case ParameterBindingKind.Instance:
                    return "instance";
                case ParameterBindingKind.Type:
                    return "type";
                case ParameterBindingKind.Unknown:
                    return "unknown";
                default:
                    return "missing";
            }
        }

        internal static string GetStatusMessage(ParameterBindingKind kind, string parameterName)
        {
            switch (kind)
            {
                case ParameterBindingKind.Instance:
                    return parameterName + " is available as an instance project parameter.";
                case ParameterBindingKind.Type:
                    return parameterName + " is a type parameter and cannot store a different value per sheet.";
                case ParameterBindingKind.Unknown:
                    return parameterName + " is visible on sheets, but its binding type could not be determined.";
                default:
                    return parameterName + " has not been created in this project yet.";
            }
        }

        private static string GetSharedParameterFilePath()
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                SharedParameterGroupName);

            return Path.Combine(directory, "SharedParameters.txt");
        }

        private static DefinitionFile OpenDefinitionFile(Autodesk.Revit.ApplicationServices.Application application, string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory!);
            }

            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                WriteSharedParameterFileHeader(path);
            }

            application.SharedParametersFilename = path;

            DefinitionFile? definitionFile = null;
            try
            {
                definitionFile = application.OpenSharedParameterFile();
            }
            catch (Exception exception)
            {
                AppLogger.Warn("The existing shared parameter file could not be opened: " + exception.Message);
            }

            if (definitionFile is not null)
            {
                return definitionFile;
            }

            try
            {
                File.Copy(path, path + ".bak", overwrite: true);
            }
            catch
            {
            }

            WriteSharedParameterFileHeader(path);
            application.SharedParametersFilename = path;
            definitionFile = application.OpenSharedParameterFile();
            if (definitionFile is null)
            {
                throw new InvalidOperationException("Revit could not open the shared parameter file at " + path + ".");
            }

            return definitionFile;
        }

        private static void WriteSharedParameterFileHeader(string path)
        {
            var builder = new StringBuilder();
            builder.AppendLine("# This is a Revit shared parameter file.");
            builder.AppendLine("# Do not edit manually.");
            builder.AppendLine("*META\tVERSION\tMINVERSION");
            builder.AppendLine("META\t2\t1");
            builder.AppendLine("*GROUP\tID\tNAME");
            builder.AppendLine("GROUP\t1\t" + SharedParameterGroupName);
            builder.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEFROMPROPERTIES");
            File.WriteAllText(path, builder.ToString(), Encoding.ASCII);
        }

        private static DefinitionGroup GetOrCreateGroup(DefinitionFile definitionFile)
        {
            DefinitionGroup? group = null;
            try
            {
                group = definitionFile.Groups.get_Item(SharedParameterGroupName);
            }
            catch
            {
            }

            return group ?? definitionFile.Groups.Create(SharedParameterGroupName);
        }

        private static ExternalDefinition? FindDefinition(DefinitionFile definitionFile, string parameterName)
        {
            foreach (DefinitionGroup group in definitionFile.Groups)
            {
                Definition? candidate = null;
                try
                {
                    candidate = group.Definitions.get_Item(parameterName);
                }
                catch
                {
                }

                if (candidate is ExternalDefinition external &&
                    string.Equals(external.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return external;
                }
            }

            return null;
        }

        private static void RestoreSharedParameterFile(Autodesk.Revit.ApplicationServices.Application? application, string? previousFile)
        {
            if (application is null)
            {
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(previousFile))
                {
                    try
                    {
                        application.SharedParametersFilename = string.Empty;
                    }
                    catch
                    {
                    }

                    return;
                }

                application.SharedParametersFilename = previousFile;
            }
            catch (Exception exception)
            {
                AppLogger.Warn("Could not restore the previous shared parameter file: " + exception.Message);
            }
        }
    }
}
