/*
 * Holds a workbook's file details and worksheet list, plus one worksheet read into a header row,
 * column descriptions and data rows. DataRow.GetCell lets callers read any column index, chosen or
 * not, without bounds checks of their own.
 */
using System;
using System.Collections.Generic;

namespace MIDP.SheetManager.Models
{
    internal sealed class WorkbookInfo
    {
        public WorkbookInfo()
        {
            Sheets = new List<WorksheetRef>();
        }

        public string FilePath { get; set; }
        public string FileName { get; set; }
        public bool IsCsv { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public List<WorksheetRef> Sheets { get; private set; }
    }

    internal sealed class WorksheetRef
    {
        public string Name { get; set; }
        public string PartPath { get; set; }
        public string SheetId { get; set; }
        public bool Hidden { get; set; }
    }

    internal sealed class WorksheetTable
    {
        public WorksheetTable()
        {
            Columns = new List<ColumnInfo>();
            Rows = new List<DataRow>();
            Warnings = new List<string>();
        }

        public string SheetName { get; set; }
        public int HeaderRowNumber { get; set; }
        public List<ColumnInfo> Columns { get; private set; }
        public List<DataRow> Rows { get; private set; }
        public List<string> Warnings { get; private set; }
    }

    internal sealed class ColumnInfo
    {
        public int Index { get; set; }
        public string Letter { get; set; }
        public string Header { get; set; }
        public string DisplayName { get; set; }
        public string Sample { get; set; }
    }

    internal sealed class DataRow
    {
        public DataRow(int rowNumber, string[] cells)
        {
            RowNumber = rowNumber;
            // A null cell array becomes an empty one, so Cells is never null after construction.
            Cells = cells ?? new string[0];
        }

        public int RowNumber { get; private set; }
        public string[] Cells { get; private set; }

        public string GetCell(int index)
        {
            // Out-of-range indexes read as empty, including the -1 used for an unchosen column.
            // With three cells, GetCell(-1) and GetCell(3) both return an empty string.
            if (index < 0 || index >= Cells.Length)
            {
                return string.Empty;
            }
            // A null entry also reads as empty, so callers never get null.
            return Cells[index] ?? string.Empty;
        }
    }
}

namespace MIDP.SheetManager.Services
{
    /// <summary>
    /// The three column roles, matching the number, name and discipline columns of an import.
    /// </summary>
    internal enum HeaderKind
    {
        Number,
        Name,
        Discipline
    }
}
