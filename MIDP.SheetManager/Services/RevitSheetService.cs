/*
 * Reads the open model for the sheet page and turns a worksheet table into new sheets or updated
 * Sheet Discipline values. GetInitPayload describes the model once for the page. GetSnapshot
 * indexes the current sheets by number, and MidpImportService.BuildPreview compares the table
 * against that snapshot to decide each row's action. CreateSheets takes a fresh snapshot, rebuilds
 * the preview and applies it inside one Revit transaction, adding the parameter first if asked.
 * GetSheets supplies the same list of non-template sheets behind every sheet count.
 */
namespace MIDP.SheetManager.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using MIDP.SheetManager.Models;

    /// <summary>
    /// The Revit side of the window: what the page shows about the model, and the sheet creation
    /// itself. Every call runs on Revit's API thread.
    /// </summary>
    internal static class RevitSheetService
    {
        internal const string DisciplineParameterName = "Sheet Discipline";

        internal static InitPayload GetInitPayload(Document document)
        {
            // Only an instance or a type binding counts as having the parameter. Any other kind,
            // such as None, leaves HasDisciplineParameter false while the status text still
            // reports the binding.
            var binding = ParameterService.GetSheetBindingKind(document, DisciplineParameterName);
            // These are title block types, not placed title blocks, sorted case-insensitively by
            // their "Family : Type" label. IsActive is passed on because CreateSheets must
            // activate an inactive type before using it.
            var titleBlocks = new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>()
                .Select(symbol => new TitleBlockDto
                {
                    Id = (int)symbol.Id.Value,
                    FamilyName = symbol.FamilyName,
                    TypeName = symbol.Name,
                    DisplayName = symbol.FamilyName + " : " + symbol.Name,
                    IsActive = symbol.IsActive,
                })
                .OrderBy(titleBlock => titleBlock.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new InitPayload
            {
                RevitVersion = document.Application.VersionNumber,
                DocumentTitle = document.Title,
                DocumentPath = document.PathName,
                SheetCount = GetSheets(document).Count,
                IsWorkshared = document.IsWorkshared,
                TitleBlocks = titleBlocks,
                HasDisciplineParameter = binding == ParameterBindingKind.Instance || binding == ParameterBindingKind.Type,
                DisciplineParameterStatus = ParameterService.GetStatusText(binding),
                DisciplineParameterName = DisciplineParameterName,
                DisciplineParameterMessage = ParameterService.GetStatusMessage(binding, DisciplineParameterName),
                // Sheets need a title block type and a model that can be changed.
                CanCreate = titleBlocks.Count > 0 && !document.IsReadOnly,
            };
        }

        /// <summary>
        /// SheetCount counts every non-template sheet, while SheetsByNumber holds only sheets with
        /// a non-blank number, so the two can differ. Discipline is the empty string when the sheet
        /// lacks the parameter or it holds no text.
        /// </summary>
        internal static RevitSheetSnapshot GetSnapshot(Document document)
        {
            var snapshot = new RevitSheetSnapshot
            {
                IsWorkshared = document.IsWorkshared,
                DisciplineBinding = ParameterService.GetSheetBindingKind(document, DisciplineParameterName),
            };

            foreach (var sheet in GetSheets(document))
            {
                snapshot.SheetCount++;
                // A blank number can match no worksheet row, so the sheet is counted but not
                // indexed.
                if (string.IsNullOrWhiteSpace(sheet.SheetNumber))
                {
                    continue;
                }

                // This uses indexer assignment rather than Add. If two sheets report the same
                // number, the later one replaces the earlier instead of throwing.
                snapshot.SheetsByNumber[sheet.SheetNumber] = new ExistingSheetInfo
                {
                    Id = (int)sheet.Id.Value,
                    SheetNumber = sheet.SheetNumber,
                    SheetName = sheet.Name,
                    Discipline = sheet.LookupParameter(DisciplineParameterName)?.AsString() ?? string.Empty,
                };
            }

            return snapshot;
        }

        /// <summary>
        /// Runs the same preview as the Preview button, then applies its Create and Update rows in
        /// one transaction. Each row has its own sub-transaction, so a failing row is undone and
        /// reported while the others go on.
        /// </summary>
        internal static OperationResult CreateSheets(
            Document document,
            WorksheetTable table,
            ImportOptions options,
            int titleBlockId,
            bool createParameter)
        {
            // The snapshot is taken now instead of reusing the page's last Preview, so each row's
            // action reflects the model at the moment of creation.
            var preview = MidpImportService.BuildPreview(table, options, GetSnapshot(document));
            var result = new OperationResult();

            // This is checked before the transaction starts, so a deleted type aborts the run
            // without changing the model.
            var titleBlock = document.GetElement(new ElementId(titleBlockId)) as FamilySymbol;
            if (titleBlock is null)
            {
                throw new InvalidOperationException("The selected title block type no longer exists. Reopen MIDP Sheet Manager.");
            }

            // This is true only when writing is on and at least one Create or Update row carries a
            // discipline. It keeps the parameter from being added for a run that would never fill
            // it.
            var writesDiscipline = options.WriteParams && preview.Rows.Any(row =>
                (row.Action == PreviewAction.Create || row.Action == PreviewAction.Update) && row.Discipline.Length > 0);

            using (var transaction = new Transaction(document, "MIDP Sheet Manager - Create sheets"))
            {
                transaction.Start();

                // The parameter is added only when asked for, needed and not bound at all; an
                // existing binding of another kind is left alone. A failed creation becomes a
                // warning, not an abort.
                if (createParameter && writesDiscipline && preview.DisciplineBinding == ParameterBindingKind.None)
                {
                    var created = ParameterService.EnsureSheetTextParameter(document, DisciplineParameterName);
                    result.ParameterCreated = created.Success;
                    if (!created.Success)
                    {
                        result.Warnings.Add(created.Message);
                    }
                }

                // The preview's warnings speak of the model before this run; once the parameter is
                // created they are taken again, so none still says that it is missing.
                result.Warnings.InsertRange(0, result.ParameterCreated
                    ? MidpImportService.BuildPreview(table, options, GetSnapshot(document)).Warnings
                    : preview.Warnings);

                // The binding is read again after the possible creation above. Only an instance
                // binding gives each sheet its own value, so with a type binding created sheets
                // report that the discipline was not written.
                var canWriteDiscipline = options.WriteParams &&
                    ParameterService.GetSheetBindingKind(document, DisciplineParameterName) == ParameterBindingKind.Instance;

                // Revit needs a family type to be active before instances are made from it. The
                // regeneration lets the activation take effect before ViewSheet.Create.
                if (!titleBlock.IsActive)
                {
                    titleBlock.Activate();
                    document.Regenerate();
                }

                // Each preview row yields exactly one OperationRow, in preview order. It is added
                // before its outcome is known, so skipped and failed rows still appear.
                foreach (var row in preview.Rows)
                {
                    var operation = new OperationRow
                    {
                        RowNumber = row.RowNumber,
                        SheetNumber = row.SheetNumber,
                        SheetName = row.SheetName,
                        Discipline = row.Discipline,
                    };
                    result.Rows.Add(operation);

                    if (row.Action != PreviewAction.Create && row.Action != PreviewAction.Update)
                    {
                        operation.Action = OperationAction.Skipped;
                        operation.Message = row.Message;
                        result.SkippedCount++;
                        continue;
                    }

                    // If any step below throws, rolling back this sub-transaction also removes a
                    // sheet created earlier in the same step. No half-numbered sheet is left
                    // behind.
                    using (var step = new SubTransaction(document))
                    {
                        try
                        {
                            step.Start();
                            if (row.Action == PreviewAction.Create)
                            {
                                var sheet = ViewSheet.Create(document, titleBlock.Id);
                                sheet.SheetNumber = row.SheetNumber;
                                sheet.Name = row.SheetName;
                                operation.Message = "Sheet created.";
                                if (row.Discipline.Length > 0 && options.WriteParams)
                                {
                                    if (canWriteDiscipline)
                                    {
                                        sheet.LookupParameter(DisciplineParameterName).Set(row.Discipline);
                                    }
                                    else
                                    {
                                        operation.Message = "Sheet created; Sheet Discipline was not written.";
                                    }
                                }

                                operation.Action = OperationAction.Created;
                                result.CreatedCount++;
                            }
                            else
                            {
                                // An Update row changes only the discipline, never the number or
                                // name. A sheet deleted since the preview, or one without the
                                // parameter, throws into the catch and the row is marked Failed.
                                var sheet = document.GetElement(new ElementId(row.ExistingSheetId)) as ViewSheet;
                                var parameter = sheet?.LookupParameter(DisciplineParameterName);
                                if (parameter is null)
                                {
                                    throw new InvalidOperationException("The existing sheet or its Sheet Discipline parameter was not found.");
                                }

                                parameter.Set(row.Discipline);
                                operation.Action = OperationAction.Updated;
                                operation.Message = "Sheet Discipline updated.";
                                result.UpdatedCount++;
                            }

                            step.Commit();
                        }
                        catch (Exception exception)
                        {
                            // RollBack is only valid on a started sub-transaction. When the
                            // failure came from Start or Commit, calling it anyway would raise a
                            // second exception inside the catch.
                            if (step.GetStatus() == TransactionStatus.Started)
                            {
                                step.RollBack();
                            }

                            operation.Action = OperationAction.Failed;
                            operation.Message = exception.Message;
                            result.FailedCount++;
                        }
                    }
                }

                // This commits every row that succeeded, plus any created parameter, even when
                // other rows failed. An exception escaping earlier disposes the still-started
                // transaction, which rolls the whole run back.
                transaction.Commit();
            }

            result.DocumentSheetCount = GetSheets(document).Count;
            // For example, 3 created, 1 updated, 2 skipped and 0 failed in a model left with 40
            // sheets reads "Created 3, updated 1, skipped 2, failed 0. The model now has 40
            // sheets."
            result.Message = "Created " + result.CreatedCount + ", updated " + result.UpdatedCount +
                             ", skipped " + result.SkippedCount + ", failed " + result.FailedCount +
                             ". The model now has " + result.DocumentSheetCount + " sheets.";
            return result;
        }

        /// <summary>
        /// The init payload, the snapshot and the final count all use this list, so all three count
        /// the same set of sheets.
        /// </summary>
        private static List<ViewSheet> GetSheets(Document document)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(sheet => !sheet.IsTemplate)
                .ToList();
        }
    }
}
