/*
 * Builds a preview of an import from a parsed worksheet and a snapshot of the model's existing
 * sheets, without changing the model. BuildPreview first validates the column mapping and throws
 * InvalidOperationException on a bad one. It then classifies each non-blank row as Invalid,
 * Duplicate, Update, Exists or Create and counts each outcome, and finally adds model-level
 * warnings. All warnings pass through AddWarning, so the table's own warnings come first and
 * repeats are dropped. The snapshot's discipline binding decides whether existing sheets can be
 * updated.
 */
namespace MIDP.SheetManager.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using MIDP.SheetManager.Infrastructure;
    using MIDP.SheetManager.Models;

    internal static class MidpImportService
    {
        /// <summary>
        /// Checks run in a fixed order: missing number, missing name, repeated number, then a match
        /// with an existing sheet. The counters therefore satisfy TotalRows = InvalidCount +
        /// ValidRows and ValidRows = DuplicateCount + ExistingCount + NewCount, with UpdateCount
        /// part of ExistingCount.
        /// </summary>
        internal static PreviewResult BuildPreview(
            WorksheetTable table,
            ImportOptions options,
            RevitSheetSnapshot snapshot)
        {
            if (table is null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            if (snapshot is null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // Runs before any counting, so a bad mapping throws instead of producing a partial
            // preview.
            ValidateColumns(table, options);

            var result = new PreviewResult
            {
                HasDisciplineParameter = snapshot.HasDisciplineParameter,
                DisciplineBinding = snapshot.DisciplineBinding,
            };

            foreach (var warning in table.Warnings)
            {
                AddWarning(result, warning);
            }

            // Maps each sheet number, ignoring case, to the row where it first appeared. So
            // "A-101" after "a-101" on row 5 reports row 5.
            var seenNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var hasDisciplineValues = false;
            // ValidateColumns has already thrown for a non-negative index that is missing from the
            // table. So after it, this is false only when no discipline column is chosen.
            var mapsDiscipline = options.DisciplineColumn >= 0 &&
                                 table.Columns.Any(column => column.Index == options.DisciplineColumn);

            foreach (var row in table.Rows)
            {
                var sheetNumber = WorkbookReader.CleanCellValue(row.GetCell(options.NumberColumn));
                var sheetName = WorkbookReader.CleanCellValue(row.GetCell(options.NameColumn));
                var discipline = mapsDiscipline
                    ? WorkbookReader.CleanCellValue(row.GetCell(options.DisciplineColumn))
                    : string.Empty;

                // Fully blank rows inside the data range are not counted.
                if (sheetNumber.Length == 0 && sheetName.Length == 0 && discipline.Length == 0)
                {
                    continue;
                }

                // Invalid rows still count toward TotalRows. Only fully blank rows are excluded.
                result.TotalRows++;

                if (discipline.Length > 0)
                {
                    hasDisciplineValues = true;
                }

                var previewRow = new PreviewRow
                {
                    RowNumber = row.RowNumber,
                    SheetNumber = sheetNumber,
                    SheetName = sheetName,
                    Discipline = discipline,
                };

                // The number is checked before the name, so a row missing both reports only the
                // missing number.
                if (sheetNumber.Length == 0)
                {
                    previewRow.Action = PreviewAction.Invalid;
                    previewRow.Message = "Missing sheet number.";
                    result.InvalidCount++;
                    result.Rows.Add(previewRow);
                    continue;
                }

                if (sheetName.Length == 0)
                {
                    previewRow.Action = PreviewAction.Invalid;
                    previewRow.Message = "Missing sheet name.";
                    result.InvalidCount++;
                    result.Rows.Add(previewRow);
                    continue;
                }

                // Counted before the duplicate check, so duplicates are also valid rows.
                result.ValidRows++;

                // Only the first occurrence of a number is compared with the model. Later repeats
                // become Duplicate without a lookup.
                if (seenNumbers.TryGetValue(sheetNumber, out var firstRow))
                {
                    previewRow.Action = PreviewAction.Duplicate;
                    previewRow.Message = "Duplicate sheet number in Excel (first used on row " + firstRow.ToString() + ").";
                    result.DuplicateCount++;
                    result.Rows.Add(previewRow);
                    continue;
                }

                // Recorded only after both checks pass, so an invalid row never claims a number.
                seenNumbers[sheetNumber] = row.RowNumber;

                if (snapshot.SheetsByNumber.TryGetValue(sheetNumber, out var existing))
                {
                    result.ExistingCount++;
                    previewRow.ExistingSheetId = existing.Id;

                    // All five conditions are needed. For example, with an instance binding but a
                    // blank discipline cell on this row, the sheet is reported as Exists and left
                    // unchanged.
                    var willUpdate = !options.SkipExisting
                        && options.WriteParams
                        && mapsDiscipline
                        && discipline.Length > 0
                        && snapshot.DisciplineBinding == ParameterBindingKind.Instance;

                    if (willUpdate)
                    {
                        previewRow.Action = PreviewAction.Update;
                        previewRow.Message = "Existing sheet; Sheet Discipline will be updated.";
                        result.UpdateCount++;
                    }
                    else
                    {
                        previewRow.Action = PreviewAction.Exists;
                        // A type binding gives its message whatever the options are. The middle
                        // branch is reached only for None or Unknown bindings, because with an
                        // instance binding the same conditions would already have chosen Update.
                        if (snapshot.DisciplineBinding == ParameterBindingKind.Type)
                        {
                            previewRow.Message =
                                "Already exists. Sheet Discipline is a type parameter, so it will not be updated.";
                        }
                        else if (!options.SkipExisting && options.WriteParams && discipline.Length > 0)
                        {
                            previewRow.Message =
                                "Already exists. Sheet Discipline is not available as an instance parameter, so it will not be updated.";
                        }
                        else
                        {
                            previewRow.Message = "Already exists. Existing sheet will be left unchanged.";
                        }
                    }
                }
                else
                {
                    previewRow.Action = PreviewAction.Create;
                    previewRow.Message = "New sheet.";
                    result.NewCount++;
                }

                result.Rows.Add(previewRow);
            }

            // Runs after the loop because it needs hasDisciplineValues gathered from every row.
            BuildDisciplineWarnings(result, options, snapshot, mapsDiscipline, hasDisciplineValues);

            if (snapshot.IsWorkshared)
            {
                AddWarning(result, "This is a workshared model. Make sure the sheets are checked out to you before creating.");
            }

            if (!options.SkipExisting && !options.WriteParams)
            {
                AddWarning(result, "Existing sheets will be kept, but Write mapped parameters is off, so no existing sheet will be changed.");
            }

            // Also raised when every row in the range was blank and skipped.
            if (result.TotalRows == 0)
            {
                AddWarning(result, "No data rows were found below the header row.");
            }

            return result;
        }

        private static void ValidateColumns(WorksheetTable table, ImportOptions options)
        {
            if (options.NumberColumn < 0 || !table.Columns.Any(column => column.Index == options.NumberColumn))
            {
                throw new InvalidOperationException("Select the Excel column that contains the sheet number.");
            }

            if (options.NameColumn < 0 || !table.Columns.Any(column => column.Index == options.NameColumn))
            {
                throw new InvalidOperationException("Select the Excel column that contains the sheet name.");
            }

            if (options.NumberColumn == options.NameColumn)
            {
                throw new InvalidOperationException("Sheet number and sheet name must use different Excel columns.");
            }

            if (options.DisciplineColumn >= 0 && !table.Columns.Any(column => column.Index == options.DisciplineColumn))
            {
                throw new InvalidOperationException("The selected discipline column is not present in the worksheet.");
            }
        }

        /// <summary>
        /// Emits at most one warning, stopping at the first case that applies: no mapping, then no
        /// values, then writing turned off (which adds nothing), then the binding kind. An instance
        /// binding needs no warning.
        /// </summary>
        private static void BuildDisciplineWarnings(
            PreviewResult result,
            ImportOptions options,
            RevitSheetSnapshot snapshot,
            bool mapsDiscipline,
            bool hasDisciplineValues)
        {
            if (!mapsDiscipline)
            {
                AddWarning(result, "No discipline column is mapped. Sheet Discipline will not be written.");
                return;
            }

            if (!hasDisciplineValues)
            {
                AddWarning(result, "The mapped discipline column does not contain any values.");
                return;
            }

            if (!options.WriteParams)
            {
                return;
            }

            if (snapshot.DisciplineBinding == ParameterBindingKind.None)
            {
                AddWarning(result, options.CreateParameter
                    ? "Sheet Discipline parameter is missing and will be created when the sheets are created."
                    : "Sheet Discipline parameter is missing. Enable Create missing project parameter or create it before running.");
            }
            else if (snapshot.DisciplineBinding == ParameterBindingKind.Type)
            {
                AddWarning(result, "Sheet Discipline is bound as a type parameter. Convert it to an instance project parameter before writing discipline values.");
            }
            else if (snapshot.DisciplineBinding == ParameterBindingKind.Unknown)
            {
                AddWarning(result, "The binding type of Sheet Discipline could not be determined. Discipline values will not be written.");
            }
        }

        /// <summary>
        /// Ignores blank text and exact repeats, so a warning raised both by the table and here
        /// appears once.
        /// </summary>
        private static void AddWarning(PreviewResult result, string warning)
        {
            if (!string.IsNullOrWhiteSpace(warning) && !result.Warnings.Contains(warning))
            {
                result.Warnings.Add(warning);
            }
        }
    }
}
