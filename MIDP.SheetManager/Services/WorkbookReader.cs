/*
 * Turns a .csv, .xlsx, .xlsm, .xltx or .xltm file into a WorksheetTable by reading the zip package
 * and its XML parts directly. ReadInfo lists the worksheets by following the package relationships
 * from the root to the workbook part, and then to each sheet part. ReadWorksheet calls ReadInfo to
 * resolve the requested sheet, then loads shared strings and the sheet's rows into sparse RawRow
 * maps keyed by 0-based column index. BuildTable picks a header row by scoring alias matches and
 * builds the column list and full-width data rows. SuggestColumn and SuggestAllColumns later match
 * the table's headers against the same alias lists to propose Number, Name and Discipline columns.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MIDP.SheetManager.Models;

namespace MIDP.SheetManager.Services;

/// <summary>
/// Reads xlsx packages directly from the OpenXML package parts instead of using
/// Excel OLE automation.
/// </summary>
internal static class WorkbookReader
{
    /// <summary>
    /// BuildTable clamps the highest column index to 511, so a table never has more than 512
    /// columns. Cells further right are not copied into any row.
    /// </summary>
    private const int MaxColumns = 512;
    /// <summary>
    /// Only the first 20 non-empty rows are scored as header candidates in FindHeaderRowIndex.
    /// </summary>
    private const int HeaderSearchRows = 20;

    /// <summary>
    /// Validates the path and returns a single pseudo-sheet for CSV. For OpenXML it resolves the
    /// workbook part, reads its relationships and maps each sheet element to a part path inside the
    /// zip. Sheets whose part cannot be located are skipped without error, and the method throws
    /// only when none remain.
    /// </summary>
    internal static WorkbookInfo ReadInfo(string path)
    {
        ValidateFile(path);
        var isCsv = IsCsv(path);
        var info = new WorkbookInfo
        {
            FilePath = path,
            FileName = Path.GetFileName(path),
            LastWriteTimeUtc = File.GetLastWriteTimeUtc(path),
            IsCsv = isCsv,
        };
        if (isCsv)
        {
            // CSV has no sheets, so one entry named "CSV" with no PartPath stands for the whole
            // file; ReadWorksheet takes its CSV branch before it ever looks at sheet entries.
            info.Sheets.Add(new WorksheetRef { Name = "CSV" });
            return info;
        }
        // Runs before the archive is opened, so .xls, .xlsb and other extensions fail with their
        // own message rather than the generic wrapped one below.
        EnsureOpenXml(path);
        try
        {
            using var archive = OpenArchive(path);
            var entries = BuildEntryMap(archive);
            var workbookPart = FindWorkbookPart(entries);
            var workbookDocument = LoadXml(entries, workbookPart);
            var relationships = ReadRelationships(entries, GetRelationshipsPath(workbookPart));
            // Matching on the local name ignores the XML namespace, so sheet elements are found
            // whatever namespace URI or prefix the workbook uses.
            var sheetElements = workbookDocument.Descendants().Where(element => element.Name.LocalName == "sheet").ToList();
            if (sheetElements.Count == 0)
            {
                throw new WorkbookReadException("The workbook does not contain any sheets.");
            }
            // Counts sheet elements in document order and advances for every one, skipped or not,
            // so the n-th sheet guesses "xl/worksheets/sheetN.xml" when its relationship id is
            // missing, unknown or of another type.
            var fallbackIndex = 1;
            foreach (var sheetElement in sheetElements)
            {
                var name = GetAttribute(sheetElement, "name");
                var sheetId = GetAttribute(sheetElement, "sheetId");
                // Takes the first attribute whose local name is exactly "id", in any namespace;
                // unlike GetAttribute, this comparison is case-sensitive.
                var relationshipId = sheetElement.Attributes()
                    .FirstOrDefault(attribute => attribute.Name.LocalName == "id")?.Value;
                var state = GetAttribute(sheetElement, "state");
                string? partPath = null;
                if (!string.IsNullOrEmpty(relationshipId)
                    && relationships.TryGetValue(relationshipId, out var relationship)
                    && IsWorksheetRelationship(relationship.Type))
                {
                    // Targets are relative to the workbook part's folder. For example, workbook
                    // "xl/workbook.xml" with target "worksheets/sheet2.xml" gives
                    // "xl/worksheets/sheet2.xml", while a leading "/" makes the target
                    // package-absolute.
                    partPath = ResolvePartPath(workbookPart, relationship.Target);
                }
                else
                {
                    var candidate = "xl/worksheets/sheet" + fallbackIndex.ToString(CultureInfo.InvariantCulture) + ".xml";
                    if (entries.ContainsKey(candidate))
                    {
                        partPath = candidate;
                    }
                }
                fallbackIndex++;
                // Checked again because a relationship target can name a part that is not in the
                // zip.
                if (string.IsNullOrEmpty(partPath) || !entries.ContainsKey(partPath))
                {
                    continue;
                }
                // A blank name becomes "Sheet" plus the sheetId, e.g. "Sheet3", or just "Sheet"
                // when sheetId is absent. Hidden is true for the states "hidden" and "veryHidden",
                // compared without regard to case.
                info.Sheets.Add(new WorksheetRef
                {
                    Name = string.IsNullOrWhiteSpace(name) ? "Sheet" + sheetId : name,
                    PartPath = partPath,
                    SheetId = sheetId,
                    Hidden = string.Equals(state, "hidden", System.StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(state, "veryHidden", System.StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        catch (WorkbookReadException)
        {
            // Specific messages such as "no sheets" or a missing part keep their text. Zip, IO and
            // XML failures fall to the next catch and are wrapped in the generic message.
            throw;
        }
        catch (System.Exception exception)
        {
            throw new WorkbookReadException(
                "The workbook could not be read. If it is password-protected or damaged, open it in Excel, save a copy as .xlsx and try again.",
                exception);
        }
        // Reached when every sheet element was skipped because no part path resolved to an
        // existing entry.
        if (info.Sheets.Count == 0)
        {
            throw new WorkbookReadException("No worksheets were found in the workbook.");
        }
        return info;
    }

    /// <summary>
    /// For CSV the file is parsed in full and sheetName only labels the table. For OpenXML the
    /// package is opened twice: once inside ReadInfo to resolve the name, then again here to read
    /// shared strings and the sheet's rows.
    /// </summary>
    internal static WorksheetTable ReadWorksheet(string path, string sheetName)
    {
        ValidateFile(path);
        if (IsCsv(path))
        {
            // The delimiter is detected from the text itself. Each record becomes a RawRow
            // numbered from 1 in record order, and empty cells are left out of the map, matching
            // what ReadRows does for xlsx cells.
            var text = CsvReader.ReadAllText(path);
            var delimiter = CsvReader.DetectDelimiter(text);
            var records = CsvReader.Parse(text, delimiter);
            var rows = new List<RawRow>();
            for (var index = 0; index < records.Count; index++)
            {
                var cells = new Dictionary<int, string>();
                for (var column = 0; column < records[index].Count; column++)
                {
                    var value = CleanCellValue(records[index][column]);
                    if (value.Length > 0)
                    {
                        cells[column] = value;
                    }
                }
                rows.Add(new RawRow(index + 1, cells));
            }
            // A blank sheet name labels the table "CSV".
            return BuildTable(string.IsNullOrWhiteSpace(sheetName) ? "CSV" : sheetName, rows);
        }
        EnsureOpenXml(path);
        // ReadInfo validates and opens the file on its own. Its exceptions surface before the try
        // block below and are never re-wrapped with the worksheet message.
        var info = ReadInfo(path);
        // The name lookup ignores case, and the first sheet in workbook order wins if two names
        // differ only by case.
        var target = info.Sheets.FirstOrDefault(candidate => string.Equals(candidate.Name, sheetName, System.StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            throw new WorkbookReadException("The worksheet '" + sheetName + "' was not found in the workbook.");
        }
        try
        {
            using var archive = OpenArchive(path);
            var entries = BuildEntryMap(archive);
            // Loaded once for the whole sheet; cells of type "s" hold an index into this list.
            var sharedStrings = ReadSharedStrings(entries);
            var rows = ReadRows(entries, target.PartPath, sharedStrings);
            return BuildTable(target.Name, rows);
        }
        catch (WorkbookReadException)
        {
            throw;
        }
        catch (System.Exception exception)
        {
            throw new WorkbookReadException("The worksheet '" + sheetName + "' could not be read.", exception);
        }
    }

    // ------------------------------------------------------------------
    // Table assembly and smart column detection
    // ------------------------------------------------------------------

    private static readonly string[] NumberHeaderAliases = new[]
    {
        "sheet number", "sheet no", "sheet num", "sheet id", "number", "drawing number", "drawing no",
        "drawing num", "drawing id", "drg number", "drg no", "drg", "sheet no.", "drawing no.",
    };

    /// <summary>
    /// The alias lists are compared, as written, against NormalizeHeader output with exact ordinal
    /// equality, in both header scoring and column suggestion.
    /// </summary>
    private static readonly string[] NameHeaderAliases = new[]
    {
        "sheet name", "sheet title", "name", "drawing title", "drawing name", "title", "drawing description", "sheet description",
    };

    private static readonly string[] DisciplineHeaderAliases = new[]
    {
        "sheet discipline", "discipline", "department", "disc", "trade", "discipline code",
    };

    /// <summary>
    /// Drops blank rows, sorts by row number and chooses the header row. Columns come from the
    /// header text plus the first non-empty value below it. Each data row is then copied into a
    /// dense string array of width maxColumn + 1. Rows above the header are discarded.
    /// </summary>
    private static WorksheetTable BuildTable(string sheetName, List<RawRow> rawRows)
    {
        // A row survives only if some cell has non-whitespace text. Sorting puts XML rows in
        // row-number order even if the sheet stores them out of order.
        var rows = rawRows
            .Where(row => row.Cells.Values.Any(value => !string.IsNullOrWhiteSpace(value)))
            .OrderBy(row => row.RowNumber)
            .ToList();
        if (rows.Count == 0)
        {
            throw new WorkbookReadException("The worksheet is empty.");
        }
        var headerIndex = FindHeaderRowIndex(rows);
        // No alias matched within the search window, so the first non-empty row is taken as the
        // header.
        if (headerIndex < 0)
        {
            headerIndex = 0;
        }
        var headerRow = rows[headerIndex];
        // Indices here refer to the filtered, sorted list, not to Excel row numbers.
        var dataRows = rows.Skip(headerIndex + 1).ToList();

        // Determine the full column extent across all rows.
        var maxColumn = 0;
        // The width is taken from all rows, including those above the header. For example, a title
        // row with a cell in column F makes every data row's array six entries wide, even if the
        // header stops at C; the empty columns are still left out of Columns.
        foreach (var row in rows)
        {
            if (row.Cells.Count > 0)
            {
                maxColumn = System.Math.Max(maxColumn, row.Cells.Keys.Max());
            }
        }
        // Cells with an index above 511 are not copied into any row.
        maxColumn = System.Math.Min(maxColumn, MaxColumns - 1);

        var table = new WorksheetTable
        {
            SheetName = sheetName,
            HeaderRowNumber = headerRow.RowNumber,
        };
        // The warning appears only when the header is not Excel row 1; for CSV, the number is the
        // record number.
        if (headerRow.RowNumber > 1)
        {
            table.Warnings.Add("Header row detected at Excel row " +
                               headerRow.RowNumber.ToString(CultureInfo.InvariantCulture) + ".");
        }

        for (var columnIndex = 0; columnIndex <= maxColumn; columnIndex++)
        {
            // Index stays the original sheet position, so Columns can have gaps such as 0, 1, 4.
            // Each Index can be used directly as a position in the DataRow value arrays built
            // below.
            var header = CleanHeader(headerRow.Get(columnIndex));
            // Sample value from the first data row with content in this column.
            var sample = string.Empty;
            foreach (var row in dataRows)
            {
                var value = CleanCellValue(row.Get(columnIndex));
                if (value.Length > 0)
                {
                    sample = value;
                    break;
                }
            }
            // A column is kept if it has either a header or at least one data value.
            if (header.Length == 0 && sample.Length == 0)
            {
                continue; // wholly empty column
            }
            var letter = GetColumnLetter(columnIndex);
            table.Columns.Add(new ColumnInfo
            {
                Index = columnIndex,
                Letter = letter,
                Header = header,
                DisplayName = header.Length == 0 ? "Column " + letter : letter + " — " + header,
                Sample = sample,
            });
        }
        if (table.Columns.Count == 0)
        {
            throw new WorkbookReadException("The worksheet does not contain any columns with values.");
        }
        foreach (var row in dataRows)
        {
            // Every array has the full width; positions missing from the sparse cell map become
            // empty strings.
            var values = new string[maxColumn + 1];
            for (var columnIndex = 0; columnIndex <= maxColumn; columnIndex++)
            {
                values[columnIndex] = CleanCellValue(row.Get(columnIndex));
            }
            table.Rows.Add(new DataRow(row.RowNumber, values));
        }
        // Raised when the header turned out to be the last non-empty row.
        if (table.Rows.Count == 0)
        {
            throw new WorkbookReadException("The worksheet does not contain any data rows below the header row.");
        }
        return table;
    }

    /// <summary>
    /// Scores each of the first HeaderSearchRows rows by how many cells, once normalized, equal an
    /// alias exactly. For example, "Sheet No. | Sheet Title | Rev" normalizes to "sheet no" and
    /// "sheet title" and scores 2. Ties keep the earlier row because only a strictly higher score
    /// replaces the best. The result is -1 when every row scores 0.
    /// </summary>
    private static int FindHeaderRowIndex(List<RawRow> rows)
    {
        var bestIndex = -1;
        var bestScore = 0;
        var limit = System.Math.Min(HeaderSearchRows, rows.Count);
        for (var index = 0; index < limit; index++)
        {
            var score = 0;
            foreach (var value in rows[index].Cells.Values)
            {
                var normalized = NormalizeHeader(value);
                if (normalized.Length == 0) continue;
                if (MatchesAny(normalized, NumberHeaderAliases)
                    || MatchesAny(normalized, NameHeaderAliases)
                    || MatchesAny(normalized, DisciplineHeaderAliases))
                {
                    score++;
                }
            }
            if (score > bestScore)
            {
                bestScore = score;
                bestIndex = index;
            }
        }
        return bestScore > 0 ? bestIndex : -1;
    }

    /// <summary>
    /// Suggests a 0-based column index for the given role based on header
    /// text aliases. Returns -1 when no column can be matched.
    /// </summary>
    internal static int SuggestColumn(WorksheetTable table, HeaderKind kind)
    {
        // Any kind other than Number or Name uses the discipline aliases.
        var aliases = kind switch
        {
            HeaderKind.Number => NumberHeaderAliases,
            HeaderKind.Name => NameHeaderAliases,
            _ => DisciplineHeaderAliases,
        };
        // Exact header match first.
        foreach (var column in table.Columns)
        {
            // The exact pass runs across all columns first, so an exact alias anywhere beats a
            // loose match in an earlier column.
            var normalized = NormalizeHeader(column.Header);
            if (MatchesAny(normalized, aliases))
            {
                return column.Index;
            }
        }
        // Loose match: header contains a recognised stem.
        foreach (var column in table.Columns)
        {
            // The loose pass uses substring tests, so "no" is also found inside longer words:
            // "Drawing Notes" satisfies the Number rule. Case guards that fail fall out of the
            // switch and the loop moves to the next column.
            var normalized = NormalizeHeader(column.Header);
            switch (kind)
            {
                case HeaderKind.Number when (normalized.Contains("sheet") || normalized.Contains("drawing")) &&
                                            (normalized.Contains("number") || normalized.Contains("no") || normalized.Contains("num")):
                    return column.Index;
                case HeaderKind.Name when ((normalized.Contains("sheet") && (normalized.Contains("name") || normalized.Contains("title")))
                                           || (normalized.Contains("drawing") && (normalized.Contains("name") || normalized.Contains("title")))):
                    return column.Index;
                case HeaderKind.Discipline when normalized.Contains("discipline"):
                    return column.Index;
            }
        }
        // Returned when neither pass matches any header.
        return -1;
    }

    /// <summary>
    /// Suggests a distinct column per role so that the same column is never
    /// picked for two different roles. Returns column indices in the order
    /// Number, Name, Discipline; -1 where no distinct column is available.
    /// </summary>
    internal static List<int> SuggestAllColumns(WorksheetTable table)
    {
        var used = new HashSet<int>();
        var result = new List<int>();
        foreach (var kind in new[] { HeaderKind.Number, HeaderKind.Name, HeaderKind.Discipline })
        {
            var suggestion = SuggestColumnExcluding(table, kind, used);
            result.Add(suggestion);
            // A -1 result is not added, so later kinds are only blocked by columns actually taken.
            if (suggestion >= 0)
            {
                used.Add(suggestion);
            }
        }
        return result;
    }

    /// <summary>
    /// Runs the same two passes as SuggestColumn, but skips any column whose index is in the
    /// excluded set.
    /// </summary>
    private static int SuggestColumnExcluding(WorksheetTable table, HeaderKind kind, HashSet<int> excluded)
    {
        var aliases = kind switch
        {
            HeaderKind.Number => NumberHeaderAliases,
            HeaderKind.Name => NameHeaderAliases,
            _ => DisciplineHeaderAliases,
        };
        foreach (var column in table.Columns)
        {
            if (excluded.Contains(column.Index)) continue;
            var normalized = NormalizeHeader(column.Header);
            if (MatchesAny(normalized, aliases))
            {
                return column.Index;
            }
        }
        foreach (var column in table.Columns)
        {
            if (excluded.Contains(column.Index)) continue;
            var normalized = NormalizeHeader(column.Header);
            switch (kind)
            {
                case HeaderKind.Number when (normalized.Contains("sheet") || normalized.Contains("drawing")) &&
                                            (normalized.Contains("number") || normalized.Contains("no") || normalized.Contains("num")):
                    return column.Index;
                case HeaderKind.Name when ((normalized.Contains("sheet") && (normalized.Contains("name") || normalized.Contains("title")))
                                           || (normalized.Contains("drawing") && (normalized.Contains("name") || normalized.Contains("title")))):
                    return column.Index;
                case HeaderKind.Discipline when normalized.Contains("discipline"):
                    return column.Index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Uses exact ordinal equality, so callers must pass text already normalized by
    /// NormalizeHeader.
    /// </summary>
    private static bool MatchesAny(string normalizedValue, IEnumerable<string> aliases)
    {
        foreach (var alias in aliases)
        {
            if (string.Equals(normalizedValue, alias, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    internal static string NormalizeHeader(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        var cleaned = CleanCellValue(value).ToLowerInvariant();
        cleaned = Regex.Replace(cleaned, "[^a-z0-9]+", " ").Trim();
        return cleaned;
    }

    internal static string CleanCellValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        // Collapse non-breaking spaces, trim, and remove stray zero-width chars.
        var builder = new StringBuilder(value.Length);
        var whitespace = false;
        foreach (var character in value)
        {
            switch (character)
            {
                case '\u00A0':
                case '\u2007':
                case '\u202F':
                    if (!whitespace) { builder.Append(' '); whitespace = true; }
                    continue;
                // These characters are skipped without resetting the whitespace flag, so spaces on
                // both sides of one still collapse into a single space.
                case '\u200B':
                case '\uFEFF':
                case '\u200E':
                case '\u200F':
                    continue;
            }
            if (char.IsWhiteSpace(character))
            {
                if (!whitespace) { builder.Append(' '); whitespace = true; }
            }
            else
            {
                builder.Append(character);
                whitespace = false;
            }
        }
        // Trim removes the single space a leading or trailing run may have left.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Headers get exactly the same cleaning as cell values.
    /// </summary>
    private static string CleanHeader(string? value) => CleanCellValue(value);

    // ------------------------------------------------------------------
    // OpenXML package access
    // ------------------------------------------------------------------

    private sealed class RawRow
    {
        /// <summary>
        /// A sparse row that stores only non-empty cells, keyed by 0-based column. RowNumber is the
        /// Excel row number or the CSV record number.
        /// </summary>
        internal RawRow(int rowNumber, Dictionary<int, string> cells)
        {
            RowNumber = rowNumber;
            Cells = cells;
        }

        internal int RowNumber { get; }
        internal Dictionary<int, string> Cells { get; }

        /// <summary>
        /// Missing cells read as an empty string, so callers can index any column without checking.
        /// </summary>
        internal string Get(int column)
        {
            return Cells.TryGetValue(column, out var value) ? value : string.Empty;
        }
    }

    /// <summary>
    /// Walks the row elements under sheetData. A row without a parsable "r" is numbered one past
    /// the previous row. A cell without a usable reference is placed just right of the previous
    /// cell: references "B5", none, then "E5" give indices 1, 2 and 4.
    /// </summary>
    private static List<RawRow> ReadRows(
        Dictionary<string, ZipArchiveEntry> entries,
        string sheetPart,
        IList<string> sharedStrings)
    {
        var document = LoadXml(entries, sheetPart);
        var rows = new List<RawRow>();
        // Without sheetData the list is empty, and BuildTable then reports an empty worksheet.
        var sheetData = document.Descendants().FirstOrDefault(element => element.Name.LocalName == "sheetData");
        if (sheetData == null)
        {
            return rows;
        }
        var fallbackRowNumber = 0;
        foreach (var rowElement in sheetData.Elements().Where(element => element.Name.LocalName == "row"))
        {
            if (!int.TryParse(GetAttribute(rowElement, "r"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber))
            {
                rowNumber = fallbackRowNumber + 1;
            }
            // Tracks the last row number, whether parsed or derived, so the next unnumbered row
            // continues from it.
            fallbackRowNumber = rowNumber;
            var cells = new Dictionary<int, string>();
            var columnIndex = 0;
            foreach (var cell in rowElement.Elements().Where(element => element.Name.LocalName == "c"))
            {
                var index = columnIndex;
                var reference = GetAttribute(cell, "r");
                if (!string.IsNullOrEmpty(reference))
                {
                    var parsedIndex = ColumnIndexFromReference(reference);
                    if (parsedIndex >= 0)
                    {
                        index = parsedIndex;
                    }
                }
                // Empty values are not stored, which keeps the maps sparse and lets BuildTable
                // drop blank rows.
                var value = CleanCellValue(GetCellValue(cell, sharedStrings));
                if (value.Length > 0)
                {
                    cells[index] = value;
                }
                columnIndex = index + 1;
            }
            rows.Add(new RawRow(rowNumber, cells));
        }
        return rows;
    }

    /// <summary>
    /// Shared strings are looked up by index, inline strings are concatenated, and booleans become
    /// "TRUE" or "FALSE". Every other type returns the raw "v" text with no number format applied,
    /// so a date cell yields its stored serial number.
    /// </summary>
    private static string GetCellValue(XElement cell, IList<string> sharedStrings)
    {
        // A missing "t" attribute falls through to the plain "v" text at the end.
        var cellType = GetAttribute(cell, "t") ?? string.Empty;
        if (string.Equals(cellType, "s", System.StringComparison.Ordinal))
        {
            var valueElement = cell.Elements().FirstOrDefault(element => element.Name.LocalName == "v");
            // An unparsable or out-of-range index yields an empty string instead of throwing.
            if (valueElement != null
                && int.TryParse(valueElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                && index >= 0 && index < sharedStrings.Count)
            {
                return sharedStrings[index];
            }
            return string.Empty;
        }
        if (string.Equals(cellType, "inlineStr", System.StringComparison.Ordinal))
        {
            var inlineElement = cell.Descendants().FirstOrDefault(element => element.Name.LocalName == "is");
            return inlineElement == null ? string.Empty : ConcatenateText(inlineElement);
        }
        var value = cell.Elements().FirstOrDefault(element => element.Name.LocalName == "v");
        if (value == null)
        {
            return string.Empty;
        }
        if (string.Equals(cellType, "b", System.StringComparison.Ordinal))
        {
            // Any stored value other than "1" reads as "FALSE".
            return value.Value == "1" ? "TRUE" : "FALSE";
        }
        return value.Value;
    }

    /// <summary>
    /// The path is fixed at "xl/sharedStrings.xml" rather than resolved through relationships. If
    /// that part is absent, the list is empty and every "s" cell reads as empty.
    /// </summary>
    private static List<string> ReadSharedStrings(Dictionary<string, ZipArchiveEntry> entries)
    {
        var strings = new List<string>();
        if (!entries.TryGetValue("xl/sharedStrings.xml", out var entry))
        {
            return strings;
        }
        var document = LoadXml(entry);
        foreach (var itemElement in document.Descendants().Where(element => element.Name.LocalName == "si"))
        {
            // Each si element adds exactly one entry, even an empty one, because the list position
            // is the index that cells refer to.
            strings.Add(ConcatenateText(itemElement));
        }
        return strings;
    }

    /// <summary>
    /// Joins every "t" descendant in document order, so rich-text runs merge into one string. Text
    /// inside phonetic-reading rPh elements is left out so it is not appended to the visible text.
    /// </summary>
    private static string ConcatenateText(XElement element)
    {
        var builder = new StringBuilder();
        foreach (var textElement in element.Descendants()
                    .Where(candidate => candidate.Name.LocalName == "t" &&
                                        !candidate.Ancestors().Any(ancestor => ancestor.Name.LocalName == "rPh")))
        {
            builder.Append(textElement.Value);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Follows the root "_rels/.rels" relationship whose type ends with "/officeDocument", resolved
    /// from the package root. It falls back to "xl/workbook.xml" and throws only when neither
    /// exists.
    /// </summary>
    private static string FindWorkbookPart(Dictionary<string, ZipArchiveEntry> entries)
    {
        if (entries.TryGetValue("_rels/.rels", out _))
        {
            var relationships = ReadRelationships(entries, "_rels/.rels");
            var officeDocument = relationships.Values.FirstOrDefault(relationship =>
                relationship.Type.EndsWith("/officeDocument", System.StringComparison.OrdinalIgnoreCase));
            if (officeDocument != null)
            {
                var candidate = ResolvePartPath(string.Empty, officeDocument.Target);
                if (entries.ContainsKey(candidate))
                {
                    return candidate;
                }
            }
        }
        if (entries.ContainsKey("xl/workbook.xml"))
        {
            return "xl/workbook.xml";
        }
        throw new WorkbookReadException("The workbook does not contain a readable workbook part.");
    }

    /// <summary>
    /// Holds one Relationship element. Properties default to empty strings so later EndsWith and
    /// path calls never see null.
    /// </summary>
    private sealed class LocalRelationship
    {
        internal string Id { get; set; } = string.Empty;
        internal string Type { get; set; } = string.Empty;
        internal string Target { get; set; } = string.Empty;
    }

    /// <summary>
    /// A missing .rels part yields an empty map, which sends callers to their fallbacks. When an Id
    /// repeats, the later element wins, and Ids are compared case-sensitively.
    /// </summary>
    private static Dictionary<string, LocalRelationship> ReadRelationships(
        Dictionary<string, ZipArchiveEntry> entries, string relationshipsPart)
    {
        var result = new Dictionary<string, LocalRelationship>(System.StringComparer.Ordinal);
        if (!entries.TryGetValue(NormalizePartPath(relationshipsPart), out var entry))
        {
            return result;
        }
        var document = LoadXml(entry);
        foreach (var element in document.Descendants().Where(element => element.Name.LocalName == "Relationship"))
        {
            var id = GetAttribute(element, "Id");
            if (string.IsNullOrEmpty(id)) continue;
            result[id] = new LocalRelationship
            {
                Id = id,
                Type = GetAttribute(element, "Type") ?? string.Empty,
                Target = GetAttribute(element, "Target") ?? string.Empty,
            };
        }
        return result;
    }

    /// <summary>
    /// For example, "xl/workbook.xml" maps to "xl/_rels/workbook.xml.rels", while a root-level
    /// "workbook.xml" maps to "_rels/workbook.xml.rels". Path.GetDirectoryName may return
    /// backslashes, so they are turned back into "/".
    /// </summary>
    private static string GetRelationshipsPath(string partPath)
    {
        var normalized = NormalizePartPath(partPath);
        var directory = Path.GetDirectoryName(normalized);
        var fileName = Path.GetFileName(normalized);
        if (!string.IsNullOrEmpty(directory))
        {
            return directory.Replace('\\', '/') + "/_rels/" + fileName + ".rels";
        }
        return "_rels/" + fileName + ".rels";
    }

    private static bool IsWorksheetRelationship(string type)
    {
        // Only the suffix is checked, so any relationship type URI ending in "/worksheet"
        // qualifies.
        return !string.IsNullOrEmpty(type) && type.EndsWith("/worksheet", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins a relative target to the base part's folder and normalizes the result. For example,
    /// base "xl/workbook.xml" with target "../docProps/app.xml" gives "docProps/app.xml". An empty
    /// base resolves against the package root.
    /// </summary>
    private static string ResolvePartPath(string basePart, string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return string.Empty;
        }
        var normalizedTarget = target.Replace('\\', '/').Trim();
        if (normalizedTarget.StartsWith("/", System.StringComparison.Ordinal))
        {
            return NormalizePartPath(normalizedTarget.TrimStart('/'));
        }
        var baseDirectory = string.IsNullOrEmpty(basePart) ? string.Empty : (Path.GetDirectoryName(basePart) ?? string.Empty).Replace('\\', '/');
        var combined = string.IsNullOrEmpty(baseDirectory)
            ? normalizedTarget
            : baseDirectory + "/" + normalizedTarget;
        return NormalizePartPath(combined);
    }

    /// <summary>
    /// Removes empty and "." segments and resolves ".." by dropping the previous segment. A ".."
    /// with nothing before it is simply ignored, so "../a.xml" gives "a.xml". Leading slashes
    /// disappear because they produce empty segments.
    /// </summary>
    private static string NormalizePartPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }
        var segments = new List<string>();
        var parts = path.Replace('\\', '/').Split('/');
        foreach (var part in parts)
        {
            if (part.Length == 0 || part == ".")
            {
                continue;
            }
            if (part == "..")
            {
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                continue;
            }
            segments.Add(part);
        }
        return string.Join("/", segments);
    }

    /// <summary>
    /// Keys are normalized and compared without regard to case, so a lookup of "xl/workbook.xml"
    /// also finds "XL/Workbook.xml". If two entries normalize to the same key, the later one wins.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> BuildEntryMap(ZipArchive archive)
    {
        var map = new Dictionary<string, ZipArchiveEntry>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var normalized = NormalizePartPath(entry.FullName);
            if (normalized.Length == 0)
            {
                continue;
            }
            map[normalized] = entry;
        }
        return map;
    }

    private static ZipArchive OpenArchive(string path)
    {
        // Open the package read-only and tolerate concurrent readers and writers.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // With leaveOpen false, disposing the archive closes the file. If the constructor throws,
        // for example on a non-zip file, no archive owns the stream yet, so it is disposed here
        // before rethrowing.
        try
        {
            return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static XDocument LoadXml(Dictionary<string, ZipArchiveEntry> entries, string partPath)
    {
        // A missing part raises WorkbookReadException naming the part, and the callers' catch
        // blocks pass it through unwrapped.
        if (!entries.TryGetValue(NormalizePartPath(partPath), out var entry))
        {
            throw new WorkbookReadException("The workbook part '" + partPath + "' is missing.");
        }
        return LoadXml(entry);
    }

    /// <summary>
    /// The entry stream is disposed once the document is fully loaded. PreserveWhitespace keeps
    /// text nodes exactly as stored; CleanCellValue does the collapsing later.
    /// </summary>
    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Returns the first attribute with this local name in any namespace, compared without regard
    /// to case, or null when there is none.
    /// </summary>
    private static string? GetAttribute(XElement element, string localName)
    {
        var attribute = element.Attributes().FirstOrDefault(candidate =>
            string.Equals(candidate.Name.LocalName, localName, System.StringComparison.OrdinalIgnoreCase));
        return attribute?.Value;
    }

    /// <summary>
    /// Reads the leading letters as bijective base 26: "A1" gives 0, "Z9" gives 25, and "AA3" gives
    /// 1*26+1-1 = 26. It stops at the first non-letter and returns -1 when the reference does not
    /// start with a letter.
    /// </summary>
    private static int ColumnIndexFromReference(string cellReference)
    {
        var column = 0;
        var anyLetter = false;
        foreach (var character in cellReference)
        {
            if (character >= 'A' && character <= 'Z')
            {
                column = column * 26 + (character - 'A' + 1);
                anyLetter = true;
                continue;
            }
            if (character >= 'a' && character <= 'z')
            {
                column = column * 26 + (character - 'a' + 1);
                anyLetter = true;
                continue;
            }
            break;
        }
        if (!anyLetter)
        {
            return -1;
        }
        return column - 1;
    }

    /// <summary>
    /// The inverse of ColumnIndexFromReference: 0 gives "A", 25 gives "Z", 26 gives "AA" and 511
    /// gives "SR". Subtracting 1 before each division handles the missing zero digit.
    /// </summary>
    private static string GetColumnLetter(int columnIndex)
    {
        var letter = string.Empty;
        var value = columnIndex + 1;
        while (value > 0)
        {
            var remainder = (value - 1) % 26;
            letter = (char)('A' + remainder) + letter;
            value = (value - 1) / 26;
        }
        return letter;
    }

    /// <summary>
    /// Both public entry points call this first; it checks for a blank path, then a missing file,
    /// then a zero-length file.
    /// </summary>
    private static void ValidateFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new WorkbookReadException("No workbook path was supplied.");
        }
        if (!File.Exists(path))
        {
            throw new WorkbookReadException("The workbook could not be found: " + path);
        }
        var info = new FileInfo(path);
        if (info.Length == 0)
        {
            throw new WorkbookReadException("The workbook is empty.");
        }
    }

    /// <summary>
    /// Decided by the extension alone; the file's content is not inspected.
    /// </summary>
    private static bool IsCsv(string path)
    {
        return string.Equals(Path.GetExtension(path), ".csv", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both callers check IsCsv first, so .csv never reaches this method. A file with no extension
    /// gets the generic message with an empty type shown as ''.
    /// </summary>
    private static void EnsureOpenXml(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".xls")
        {
            throw new WorkbookReadException(
                "Legacy .xls workbooks are not supported. Open the file in Excel, save it as .xlsx and try again.");
        }
        if (extension == ".xlsb")
        {
            throw new WorkbookReadException(
                "Binary .xlsb workbooks are not supported. Open the file in Excel, save it as .xlsx and try again.");
        }
        if (extension != ".xlsx" && extension != ".xlsm" && extension != ".xltx" && extension != ".xltm")
        {
            throw new WorkbookReadException("Unsupported workbook type '" + extension + "'. Use .xlsx, .xlsm or .csv.");
        }
    }
}
