/*
 * Plain in-memory models for the import flow: a snapshot of the sheets already in the document,
 * the options chosen for an import, the previewed row decisions and the outcome of the create
 * step. The snapshot's lookup and the preview's skipped count carry rules of their own. The enums
 * name the row actions and how the discipline parameter is bound.
 */
using System;
using System.Collections.Generic;

namespace MIDP.SheetManager.Models
{
    internal sealed class RevitSheetSnapshot
    {
        public RevitSheetSnapshot()
        {
            // Sheet numbers compare case-insensitively, so A101 and a101 are one key; a second
            // entry that differs only by case collides with the first.
            SheetsByNumber = new Dictionary<string, ExistingSheetInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, ExistingSheetInfo> SheetsByNumber { get; private set; }

        public int SheetCount { get; set; }

        public bool IsWorkshared { get; set; }

        public ParameterBindingKind DisciplineBinding { get; set; }

        public bool HasDisciplineParameter
        {
            // Only Instance and Type count as present; None and Unknown both give false.
            get { return DisciplineBinding == ParameterBindingKind.Instance || DisciplineBinding == ParameterBindingKind.Type; }
        }
    }

    internal sealed class ExistingSheetInfo
    {
        public int Id { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string Discipline { get; set; }
    }

    /// <summary>
    /// Same defaults as BridgeRequest: no columns chosen, and all three flags on.
    /// </summary>
    internal sealed class ImportOptions
    {
        public int NumberColumn { get; set; } = -1;
        public int NameColumn { get; set; } = -1;
        public int DisciplineColumn { get; set; } = -1;
        public bool SkipExisting { get; set; } = true;
        public bool WriteParams { get; set; } = true;
        public bool CreateParameter { get; set; } = true;
    }

    internal sealed class PreviewRow
    {
        public int RowNumber { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string Discipline { get; set; }
        public PreviewAction Action { get; set; }
        public string Message { get; set; }
        public int ExistingSheetId { get; set; }
    }

    internal sealed class PreviewResult
    {
        public PreviewResult()
        {
            Rows = new List<PreviewRow>();
            Warnings = new List<string>();
        }

        /// <summary>
        /// ValidRows is stored separately and is not derived from the per-action counts.
        /// </summary>
        public int TotalRows { get; set; }
        public int ValidRows { get; set; }
        public int NewCount { get; set; }
        public int ExistingCount { get; set; }
        public int UpdateCount { get; set; }
        public int DuplicateCount { get; set; }
        public int InvalidCount { get; set; }
        public List<PreviewRow> Rows { get; private set; }
        public List<string> Warnings { get; private set; }
        public bool HasDisciplineParameter { get; set; }
        public ParameterBindingKind DisciplineBinding { get; set; }

        public int SkippedCount
        {
            // Existing rows that are updated are subtracted back out. With 5 existing, 2 updated,
            // 1 duplicate and 3 invalid, SkippedCount is 5 - 2 + 1 + 3 = 7.
            get { return ExistingCount - UpdateCount + DuplicateCount + InvalidCount; }
        }
    }

    internal sealed class OperationRow
    {
        public int RowNumber { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string Discipline { get; set; }
        public OperationAction Action { get; set; }
        public string Message { get; set; }
    }

    internal sealed class OperationResult
    {
        public OperationResult()
        {
            Rows = new List<OperationRow>();
            Warnings = new List<string>();
        }

        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public bool ParameterCreated { get; set; }
        public int DocumentSheetCount { get; set; }
        public List<OperationRow> Rows { get; private set; }
        public List<string> Warnings { get; private set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The numbers are explicit, as in the two enums below, so reordering members does not change
    /// their values.
    /// </summary>
    internal enum OperationAction
    {
        Created = 0,
        Updated = 1,
        Skipped = 2,
        Failed = 3
    }

    internal enum ParameterBindingKind
    {
        None = 0,
        Instance = 1,
        Type = 2,
        Unknown = 3
    }

    internal enum PreviewAction
    {
        Create = 0,
        Update = 1,
        Exists = 2,
        Duplicate = 3,
        Invalid = 4
    }
}
