/*
 * Tests the sheet manager from end to end on the sample model: the ribbon button, the payload sent
 * to the page, reading workbooks and CSV files, the import preview, and sheet creation in Revit.
 * The MIDP table is built as an .xlsx from MidpRows, read back through WorkbookReader, sorted by
 * MidpImportService against a snapshot of the document, and then applied by RevitSheetService.
 * Parallel test runs are turned off for the whole assembly, because every test sets the
 * process-wide XDG_CONFIG_HOME.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MIDP.SheetManager.Infrastructure;
using MIDP.SheetManager.Models;
using MIDP.SheetManager.Services;
using RevitHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIDP.SheetManager.Tests
{
    /// <summary>
    /// The sample model holds sheets A101, A102 and A201 and title block types A1 (used) and A3
    /// (not yet used); application data points at a scratch folder.
    /// </summary>
    public sealed class SheetManagerTests : IDisposable
    {
        /// <summary>
        /// Excel rows 1 and 2 are a title and a blank row, so the header is on row 3 and data runs
        /// from row 4 to row 9. Row 7's a103 repeats A103 in a different case, A104 has no title,
        /// and 501 has no discipline.
        /// </summary>
        private static readonly string[][] MidpRows =
        {
            new[] { "Project Delivery Plan" },
            new string[0],
            new[] { "Drawing No.", "Title", "Discipline" },
            new[] { "A101", "Ground Floor Plan", "Architecture" },
            new[] { "A103", "Roof Plan", "Architecture" },
            new[] { "S201", "Foundations", "Structure" },
            new[] { "a103", "Roof Plan again", "Architecture" },
            new[] { "A104", null, "Architecture" },
            new[] { "501", "Site", null },
        };

        private readonly SampleModel _model = SampleModel.Build();
        private readonly string _profile = Path.Combine(Path.GetTempPath(), "midp-profile-" + Guid.NewGuid().ToString("N"));

        public SheetManagerTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            if (Directory.Exists(_profile)) Directory.Delete(_profile, true);
        }

        /// <summary>
        /// Indexes are zero-based positions of the columns in the worksheet: 0 is the number, 1 the
        /// title and 2 the discipline.
        /// </summary>
        private static ImportOptions Columns(bool skipExisting = true) =>
            new ImportOptions { NumberColumn = 0, NameColumn = 1, DisciplineColumn = 2, SkipExisting = skipExisting };

        private static WorksheetTable MidpTable() =>
            WorkbookReader.ReadWorksheet(Workbooks.Xlsx(("MIDP", false, MidpRows)), "MIDP");

        private int TitleBlock(string type) =>
            (int)new FilteredElementCollector(_model.Document).OfClass(typeof(FamilySymbol)).Single(symbol => symbol.Name == type).Id.Value;

        private ViewSheet Sheet(string number) =>
            new FilteredElementCollector(_model.Document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single(sheet => sheet.SheetNumber == number);

        /// <summary>
        /// Gives null on a sheet that has no Sheet Discipline parameter.
        /// </summary>
        private static string Discipline(ViewSheet sheet) => sheet.LookupParameter("Sheet Discipline")?.AsString();

        [Fact]
        public void StartupOn2027AddsTheButtonToTheSharedTabAndOtherVersionsCancel()
        {
            var ribbon = new UIControlledApplication("2027");
            // The tab and panel already exist, as they would when another add-in has created them,
            // so startup must add its button to them rather than create them again.
            ribbon.CreateRibbonTab("Zalvefen");
            ribbon.CreateRibbonPanel("Zalvefen", "Zalvefen");
            var older = new UIControlledApplication("2025");

            Assert.Equal(Result.Succeeded, new App().OnStartup(ribbon));
            // On 2025 startup must return Cancelled and add nothing, as the check on older's tab
            // names shows.
            Assert.Equal(Result.Cancelled, new App().OnStartup(older));

            var button = (PushButton)Assert.Single(Assert.Single(ribbon.GetRibbonPanels("Zalvefen")).GetItems());
            Assert.Equal(typeof(OpenSheetManagerCommand).FullName, button.ClassName);
            Assert.Equal(ContextualHelpType.Url, button.GetContextualHelp().HelpType);
            Assert.DoesNotContain("Zalvefen", older.RibbonTabNames);
        }

        [Fact]
        public void ReadyDescribesTheDocumentTitleBlocksAndDisciplineParameter()
        {
            var init = RevitSheetService.GetInitPayload(_model.Document);

            Assert.Equal(("2027", "Sample Project", 3), (init.RevitVersion, init.DocumentTitle, init.SheetCount));
            // A1 is active because the sample sheets use it; A3 has not been placed yet, so it is
            // inactive.
            Assert.Equal(new[] { "A1 Metric : A1 True", "A1 Metric : A3 False" }, init.TitleBlocks.Select(block => block.DisplayName + " " + block.IsActive));
            Assert.Equal("missing", init.DisciplineParameterStatus);
            Assert.True(init.CanCreate);
        }

        [Fact]
        public void AWorkbookIsOpenedWithItsHeaderRowFoundAndColumnsSuggested()
        {
            var path = Workbooks.Xlsx(("Notes", true, new[] { new[] { "internal" } }), ("MIDP", false, MidpRows));

            var info = WorkbookReader.ReadInfo(path);
            // The sheet is asked for as "midp", so the name is matched regardless of case.
            var table = WorkbookReader.ReadWorksheet(path, "midp");

            Assert.Equal(new[] { "Notes True", "MIDP False" }, info.Sheets.Select(sheet => sheet.Name + " " + sheet.Hidden));
            Assert.Equal(3, table.HeaderRowNumber);
            Assert.Contains("Header row detected at Excel row 3.", table.Warnings);
            Assert.Equal(new[] { "A — Drawing No.", "B — Title", "C — Discipline" }, table.Columns.Select(column => column.DisplayName));
            // Data row numbers are Excel's own, so the six data rows are 4 to 9, and Rows[5] is
            // row 9, whose number 501 is read as the text "501".
            Assert.Equal(new[] { 4, 5, 6, 7, 8, 9 }, table.Rows.Select(row => row.RowNumber));
            Assert.Equal("501", table.Rows[5].GetCell(0));
            Assert.Equal(new[] { 0, 1, 2 }, WorkbookReader.SuggestAllColumns(table));
        }

        [Fact]
        public void ACsvIsReadWithItsDelimiterAndQuotedFields()
        {
            // The header uses semicolons, so the delimiter is found from the data. The quoted
            // field keeps its inner semicolon, and each doubled quote becomes one quote.
            var table = WorkbookReader.ReadWorksheet(Workbooks.Csv("Sheet Number;Sheet Name\r\nA301;\"Details; \"\"typical\"\"\"\r\n"), "CSV");

            Assert.Equal(1, table.HeaderRowNumber);
            Assert.Equal("Details; \"typical\"", table.Rows.Single().GetCell(1));
            // The CSV has no discipline column, so that suggestion is -1.
            Assert.Equal(new[] { 0, 1, -1 }, WorkbookReader.SuggestAllColumns(table));
        }

        [Fact]
        public void ADamagedWorkbookIsReportedWithAMessageForTheUser()
        {
            // Workbooks.Csv writes a .csv file; it is renamed to .xlsx, so the reader meets text
            // where it expects a zip package.
            var path = Path.ChangeExtension(Workbooks.Csv("not a zip package"), ".xlsx");
            File.Move(Path.ChangeExtension(path, ".csv"), path);

            var error = Assert.Throws<WorkbookReadException>(() => WorkbookReader.ReadInfo(path));

            Assert.StartsWith("The workbook could not be read.", error.Message);
            Assert.NotNull(error.InnerException);
        }

        [Fact]
        public void ARequestFromThePageKeepsTheDefaultsOfWhatItLeavesOut()
        {
            // Only numberColumn is sent; the other columns must stay at -1 and the three flags
            // must stay true.
            var request = Json.Deserialize<BridgeRequest>(Json.UnwrapString("{\"type\":\"preview\",\"requestId\":\"7\",\"numberColumn\":0}"));

            Assert.Equal((0, -1, -1), (request.NumberColumn, request.NameColumn, request.DisciplineColumn));
            Assert.True(request.SkipExisting && request.WriteParams && request.CreateParameter);
        }

        [Fact]
        public void PreviewSortsRowsIntoNewExistingDuplicateAndInvalid()
        {
            var preview = MidpImportService.BuildPreview(MidpTable(), Columns(), RevitSheetService.GetSnapshot(_model.Document));

            Assert.Equal(new[] { "Exists", "Create", "Create", "Duplicate", "Invalid", "Create" }, preview.Rows.Select(row => row.Action.ToString()));
            // Worked counts: of 6 rows, only A104 is invalid, which leaves 5 valid. A103, S201 and
            // 501 are new (3), A101 exists (1) and a103 repeats row 5 (1). The skipped 3 are the
            // existing, duplicate and invalid rows together.
            Assert.Equal((6, 5, 3, 1, 1, 1, 3), (preview.TotalRows, preview.ValidRows, preview.NewCount, preview.ExistingCount, preview.DuplicateCount, preview.InvalidCount, preview.SkippedCount));
            Assert.Equal("Duplicate sheet number in Excel (first used on row 5).", preview.Rows[3].Message);
            Assert.Contains("Sheet Discipline parameter is missing and will be created when the sheets are created.", preview.Warnings);
        }

        [Fact]
        public void CreateMakesTheNewSheetsWithTheDisciplineParameterAndSkipsTheRest()
        {
            var result = RevitSheetService.CreateSheets(_model.Document, MidpTable(), Columns(), TitleBlock("A3"), true);

            // Three new sheets are added to the three the model had, making 6. A101 is skipped,
            // and the duplicate and invalid rows are skipped as well.
            Assert.Equal((3, 0, 3, 0, 6), (result.CreatedCount, result.UpdatedCount, result.SkippedCount, result.FailedCount, result.DocumentSheetCount));
            Assert.True(result.ParameterCreated);
            Assert.DoesNotContain(result.Warnings, warning => warning.StartsWith("Sheet Discipline parameter is missing"));
            Assert.Equal("Created 3, updated 0, skipped 3, failed 0. The model now has 6 sheets.", result.Message);
            Assert.Equal(("Foundations", "Structure"), (Sheet("S201").Name, Discipline(Sheet("S201"))));
            // Sheet 501 had no discipline cell, so its value is the empty string, and so is that
            // of A101, which existed before and was skipped.
            Assert.Equal("", Discipline(Sheet("501")));
            Assert.Equal("", Discipline(Sheet("A101")));
            // Creating sheets with the A3 type is expected to mark that type active.
            Assert.True(((FamilySymbol)_model.Document.GetElement(new ElementId(TitleBlock("A3")))).IsActive);
            // Once it has been created, the parameter is reported as bound to instances.
            Assert.Equal("instance", RevitSheetService.GetInitPayload(_model.Document).DisciplineParameterStatus);
        }

        [Fact]
        public void AnExistingSheetIsUpdatedOnlyWhenExistingSheetsAreNotSkipped()
        {
            // The first run creates the missing sheets; the preview that follows uses SkipExisting
            // true, so row 0 reports that A101 will be left alone.
            RevitSheetService.CreateSheets(_model.Document, MidpTable(), Columns(), TitleBlock("A1"), true);

            var kept = MidpImportService.BuildPreview(MidpTable(), Columns(), RevitSheetService.GetSnapshot(_model.Document));
            var updated = RevitSheetService.CreateSheets(_model.Document, MidpTable(), Columns(skipExisting: false), TitleBlock("A1"), true);

            Assert.Equal("Already exists. Existing sheet will be left unchanged.", kept.Rows[0].Message);
            Assert.Equal((0, 3), (updated.CreatedCount, updated.UpdatedCount));
            Assert.Equal("Architecture", Discipline(Sheet("A101")));
        }

        [Fact]
        public void ATypeBoundDisciplineIsNeitherWrittenNorCreated()
        {
            var application = _model.Application;
            application.SharedParametersFilename = Path.Combine(Workbooks.Folder, Guid.NewGuid().ToString("N") + ".txt");
            // Writes a shared parameter file that holds only its header sections, so that Sheet
            // Discipline can be defined and then bound to sheets as a type parameter.
            File.WriteAllText(application.SharedParametersFilename, "*META\tVERSION\tMINVERSION\nMETA\t2\t1\n*GROUP\tID\tNAME\n*PARAM\tGUID\tNAME\n");
            var definition = application.OpenSharedParameterFile().Groups.Create("Other").Definitions.Create(new ExternalDefinitionCreationOptions("Sheet Discipline", SpecTypeId.String.Text));
            var sheets = application.Create.NewCategorySet();
            sheets.Insert(Category.GetCategory(_model.Document, BuiltInCategory.OST_Sheets));
            using (var transaction = new Transaction(_model.Document, "bind"))
            {
                transaction.Start();
                _model.Document.ParameterBindings.Insert(definition, application.Create.NewTypeBinding(sheets), GroupTypeId.IdentityData);
                transaction.Commit();
            }

            var preview = MidpImportService.BuildPreview(MidpTable(), Columns(skipExisting: false), RevitSheetService.GetSnapshot(_model.Document));
            var result = RevitSheetService.CreateSheets(_model.Document, MidpTable(), Columns(), TitleBlock("A1"), true);

            // The preview runs with SkipExisting false, so an existing row is reported, and it
            // says why its type-bound discipline will not be updated.
            Assert.Equal("Already exists. Sheet Discipline is a type parameter, so it will not be updated.", preview.Rows[0].Message);
            Assert.False(result.ParameterCreated);
            Assert.Equal(3, result.CreatedCount);
            // Rows[1] is A103: the sheet is still created, but its discipline is not written.
            Assert.Equal("Sheet created; Sheet Discipline was not written.", result.Rows[1].Message);
        }

        [Fact]
        public void AFailingRowIsUndoneAndReportedWhileTheOthersGoOn()
        {
            // A name with braces is refused by Revit as containing prohibited characters, so row
            // A105 must fail.
            var table = WorkbookReader.ReadWorksheet(Workbooks.Csv("Sheet Number,Sheet Name\nA105,Plan {draft}\nA106,Good\n"), "CSV");

            var result = RevitSheetService.CreateSheets(_model.Document, table, new ImportOptions { NumberColumn = 0, NameColumn = 1 }, TitleBlock("A1"), true);

            Assert.Equal(OperationAction.Failed, result.Rows[0].Action);
            Assert.Contains("prohibited", result.Rows[0].Message);
            Assert.Equal(OperationAction.Created, result.Rows[1].Action);
            // Only A106 is added to the three sample sheets, making 4; the failed row's work is
            // undone, so no sheet A105 remains.
            Assert.Equal(4, result.DocumentSheetCount);
            Assert.DoesNotContain(new FilteredElementCollector(_model.Document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>(), sheet => sheet.SheetNumber == "A105");
        }
    }
}
