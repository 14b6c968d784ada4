/*
 * Builds throwaway test inputs under one temporary folder: plain csv files, or minimal xlsx zip
 * packages written entry by entry as raw XML strings. Xlsx first gathers every distinct text cell
 * into a shared-string list, then writes the package relationships, the workbook with one sheet
 * entry per input sheet, the matching workbook relationships, the shared strings, and one
 * worksheet per sheet. The sheet numbering must agree across workbook.xml, its relationships and
 * the worksheet entry names, so all three derive it from the same zero-based index plus one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;

namespace MIDP.SheetManager.Tests
{
    /// <summary>
    /// Writes the workbooks the tests read: a csv, or an xlsx package holding the parts the
    /// reader reads (package and workbook relationships, workbook, worksheets, shared strings).
    /// </summary>
    internal static class Workbooks
    {
        /// <summary>
        /// Computed once for the class, so every file written in one test run lands in the same
        /// uniquely named folder.
        /// </summary>
        internal static string Folder { get; } = Path.Combine(Path.GetTempPath(), "midp-" + Guid.NewGuid().ToString("N"));

        internal static string Csv(string text)
        {
            // Created on each call because either writer may run first; creating an existing
            // folder does nothing.
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Each sheet is a name, whether it is hidden, and its rows from row 1; a null cell is left
        /// out, a cell that parses as a number is stored as one.
        /// </summary>
        internal static string Xlsx(params (string Name, bool Hidden, string[][] Rows)[] sheets)
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xlsx");
            // Only non-null cells that fail to parse as a number become shared strings, kept in
            // first-found order with duplicates dropped, so a text cell's index in this list is
            // its shared-string number.
            var strings = sheets.SelectMany(sheet => sheet.Rows).SelectMany(row => row).Where(cell => cell != null && !double.TryParse(cell, out _)).Distinct().ToList();
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Write(archive, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + relationships + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                // Sheet at index 0 becomes sheetId 1 with relationship rId1, and a hidden sheet
                // gets state="hidden"; names are XML-escaped so quotes or ampersands cannot break
                // the attribute.
                Write(archive, "xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + relationships + "\"><sheets>"
                    + string.Concat(sheets.Select((sheet, index) => "<sheet name=\"" + SecurityElement.Escape(sheet.Name) + "\" sheetId=\"" + (index + 1) + "\" r:id=\"rId" + (index + 1) + "\"" + (sheet.Hidden ? " state=\"hidden\"" : "") + "/>"))
                    + "</sheets></workbook>");
                // Each rIdN here must point to worksheets/sheetN.xml, the same N used for the
                // sheet entry above and the file written in the loop below.
                Write(archive, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + string.Concat(sheets.Select((sheet, index) => "<Relationship Id=\"rId" + (index + 1) + "\" Type=\"" + relationships + "/worksheet\" Target=\"worksheets/sheet" + (index + 1) + ".xml\"/>"))
                    + "</Relationships>");
                // xml:space="preserve" keeps leading and trailing spaces in a text when it is read
                // back.
                Write(archive, "xl/sharedStrings.xml", "<sst xmlns=\"" + main + "\">" + string.Concat(strings.Select(text => "<si><t xml:space=\"preserve\">" + SecurityElement.Escape(text) + "</t></si>")) + "</sst>");
                for (var index = 0; index < sheets.Length; index++)
                {
                    // Column letters come from 'A' plus the column index, so on the second row the
                    // third cell is C2; a null cell writes nothing, leaving a gap in the row.
                    var rows = sheets[index].Rows.Select((cells, row) => "<row r=\"" + (row + 1) + "\">" + string.Concat(cells.Select((cell, column) => cell == null ? ""
                        : double.TryParse(cell, out _) ? "<c r=\"" + (char)('A' + column) + (row + 1) + "\"><v>" + cell + "</v></c>"
                        : "<c r=\"" + (char)('A' + column) + (row + 1) + "\" t=\"s\"><v>" + strings.IndexOf(cell) + "</v></c>")) + "</row>");
                    Write(archive, "xl/worksheets/sheet" + (index + 1) + ".xml", "<worksheet xmlns=\"" + main + "\"><sheetData>" + string.Concat(rows) + "</sheetData></worksheet>");
                }
            }
            // The archive is disposed before the path is returned, so the zip is complete on disk
            // when a test opens it.
            return path;
        }

        private static void Write(ZipArchive archive, string name, string xml)
        {
            // Disposing the writer flushes and closes this entry before the next is created, which
            // an archive opened in Create mode requires.
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(xml);
            }
        }
    }
}
