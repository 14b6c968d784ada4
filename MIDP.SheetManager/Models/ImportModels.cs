/*
 * Declares the JSON message shapes exchanged with the web page. BridgeRequest carries a command
 * and its options inward, and BridgeResponse wraps a typed payload on the way out. The payload
 * classes describe the document at start-up, a browsed workbook and its worksheet columns, an
 * import preview, and the result of creating sheets. DataMember names fix the wire keys: renaming
 * a property leaves the JSON unchanged, while changing a Name string changes what the page must
 * send or read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MIDP.SheetManager.Models
{
    // Requests from the WebView2 UI.
    [DataContract]
    internal sealed class BridgeRequest
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// The same key appears on BridgeResponse, which lets a reply be tied to the request it
        /// answers.
        /// </summary>
        [DataMember(Name = "requestId")]
        public string RequestId { get; set; }

        [DataMember(Name = "worksheet")]
        public string Worksheet { get; set; }

        /// <summary>
        /// Unlike the column indexes, this has no -1 default, so an omitted title block arrives as
        /// 0.
        /// </summary>
        [DataMember(Name = "titleBlockId")]
        public int TitleBlockId { get; set; }

        /// <summary>
        /// Column indexes default to -1, meaning no column chosen, so an omitted field never
        /// selects column 0 by accident. The serializer skips initializers, so SetDefaults sets
        /// these defaults again before the JSON members are read.
        /// </summary>
        [DataMember(Name = "numberColumn")]
        public int NumberColumn { get; set; } = -1;

        [DataMember(Name = "nameColumn")]
        public int NameColumn { get; set; } = -1;

        [DataMember(Name = "disciplineColumn")]
        public int DisciplineColumn { get; set; } = -1;

        /// <summary>
        /// These three flags default to true when the page leaves them out, because SetDefaults
        /// sets them before the JSON members are read.
        /// </summary>
        [DataMember(Name = "skipExisting")]
        public bool SkipExisting { get; set; } = true;

        [DataMember(Name = "writeParams")]
        public bool WriteParams { get; set; } = true;

        [DataMember(Name = "createParameter")]
        public bool CreateParameter { get; set; } = true;

        /// <summary>
        /// Runs before member values are read during deserialization; any field present in the JSON
        /// then overwrites the value set here.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            NumberColumn = NameColumn = DisciplineColumn = -1;
            SkipExisting = WriteParams = CreateParameter = true;
        }
    }

    /// <summary>
    /// Generic reply envelope; T is the payload class for the command, such as InitPayload or
    /// PreviewPayload.
    /// </summary>
    [DataContract]
    internal sealed class BridgeResponse<T>
    {
        /// <summary>
        /// The initializer sets this when a reply is built in code, so outgoing replies carry
        /// "response" without setting it by hand.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; } = "response";

        [DataMember(Name = "requestId")]
        public string RequestId { get; set; }

        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// EmitDefaultValue false drops the key when the value is null, so a reply with no error
        /// has no error field.
        /// </summary>
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        /// <summary>
        /// The key is also dropped when the value equals default(T): null for class payloads, and 0
        /// or false for a value-type T.
        /// </summary>
        [DataMember(Name = "payload", EmitDefaultValue = false)]
        public T Payload { get; set; }
    }

    /// <summary>
    /// Carries type windowState instead of response, so the page can tell it apart from replies.
    /// </summary>
    [DataContract]
    internal sealed class WindowStateMessage
    {
        [DataMember(Name = "type")]
        public string Type { get; set; } = "windowState";

        [DataMember(Name = "maximized")]
        public bool Maximized { get; set; }
    }

    /// <summary>
    /// Start-up description of the open document: counts, workshare state, the available title
    /// blocks and the state of the discipline parameter.
    /// </summary>
    [DataContract]
    internal sealed class InitPayload
    {
        [DataMember(Name = "revitVersion")]
        public string RevitVersion { get; set; }

        [DataMember(Name = "documentTitle")]
        public string DocumentTitle { get; set; }

        [DataMember(Name = "documentPath")]
        public string DocumentPath { get; set; }

        [DataMember(Name = "sheetCount")]
        public int SheetCount { get; set; }

        [DataMember(Name = "isWorkshared")]
        public bool IsWorkshared { get; set; }

        [DataMember(Name = "titleBlocks")]
        public List<TitleBlockDto> TitleBlocks { get; set; }

        [DataMember(Name = "hasDisciplineParameter")]
        public bool HasDisciplineParameter { get; set; }

        [DataMember(Name = "disciplineParameterStatus")]
        public string DisciplineParameterStatus { get; set; }

        [DataMember(Name = "disciplineParameterName")]
        public string DisciplineParameterName { get; set; }

        [DataMember(Name = "disciplineParameterMessage")]
        public string DisciplineParameterMessage { get; set; }

        [DataMember(Name = "canCreate")]
        public bool CanCreate { get; set; }
    }

    [DataContract]
    internal sealed class TitleBlockDto
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "familyName")]
        public string FamilyName { get; set; }

        [DataMember(Name = "typeName")]
        public string TypeName { get; set; }

        [DataMember(Name = "isActive")]
        public bool IsActive { get; set; }
    }

    [DataContract]
    internal sealed class BrowsePayload
    {
        [DataMember(Name = "cancelled")]
        public bool Cancelled { get; set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        [DataMember(Name = "worksheets")]
        public List<string> Worksheets { get; set; }

        [DataMember(Name = "activeWorksheet")]
        public string ActiveWorksheet { get; set; }

        /// <summary>
        /// Serialized under the key worksheet, while the list of names uses worksheets; the two
        /// keys differ by one letter, so keep them distinct when editing.
        /// </summary>
        [DataMember(Name = "worksheet")]
        public WorksheetPayload WorksheetData { get; set; }
    }

    /// <summary>
    /// Column layout of one worksheet, giving the page the headers and sample values to choose
    /// from.
    /// </summary>
    [DataContract]
    internal sealed class WorksheetPayload
    {
        [DataMember(Name = "worksheet")]
        public string Worksheet { get; set; }

        [DataMember(Name = "columns")]
        public List<ColumnDto> Columns { get; set; }

        [DataMember(Name = "totalRows")]
        public int TotalRows { get; set; }

        [DataMember(Name = "headerRowNumber")]
        public int HeaderRowNumber { get; set; }

        /// <summary>
        /// -1 means no column was suggested, the same convention the request uses for an unchosen
        /// column. These initializers apply when the object is built in code.
        /// </summary>
        [DataMember(Name = "suggestedNumberColumn")]
        public int SuggestedNumberColumn { get; set; } = -1;

        [DataMember(Name = "suggestedNameColumn")]
        public int SuggestedNameColumn { get; set; } = -1;

        [DataMember(Name = "suggestedDisciplineColumn")]
        public int SuggestedDisciplineColumn { get; set; } = -1;

        [DataMember(Name = "warnings")]
        public List<string> Warnings { get; set; }
    }

    [DataContract]
    internal sealed class ColumnDto
    {
        [DataMember(Name = "index")]
        public int Index { get; set; }

        [DataMember(Name = "letter")]
        public string Letter { get; set; }

        [DataMember(Name = "header")]
        public string Header { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "sample")]
        public string Sample { get; set; }
    }

    /// <summary>
    /// Serialized form of a preview; the counts break the rows down by the action each would
    /// receive.
    /// </summary>
    [DataContract]
    internal sealed class PreviewPayload
    {
        [DataMember(Name = "totalRows")]
        public int TotalRows { get; set; }

        [DataMember(Name = "validRows")]
        public int ValidRows { get; set; }

        [DataMember(Name = "newCount")]
        public int NewCount { get; set; }

        [DataMember(Name = "existingCount")]
        public int ExistingCount { get; set; }

        [DataMember(Name = "updateCount")]
        public int UpdateCount { get; set; }

        [DataMember(Name = "duplicateCount")]
        public int DuplicateCount { get; set; }

        [DataMember(Name = "invalidCount")]
        public int InvalidCount { get; set; }

        /// <summary>
        /// A plain settable count here; unlike PreviewResult.SkippedCount, it is not derived from
        /// the other counts.
        /// </summary>
        [DataMember(Name = "skippedCount")]
        public int SkippedCount { get; set; }

        [DataMember(Name = "rows")]
        public List<PreviewRowDto> Rows { get; set; }

        [DataMember(Name = "warnings")]
        public List<string> Warnings { get; set; }

        [DataMember(Name = "hasDisciplineParameter")]
        public bool HasDisciplineParameter { get; set; }

        [DataMember(Name = "disciplineParameterStatus")]
        public string DisciplineParameterStatus { get; set; }
    }

    /// <summary>
    /// One spreadsheet row as it appears in a preview or a create result.
    /// </summary>
    [DataContract]
    internal sealed class PreviewRowDto
    {
        [DataMember(Name = "rowNumber")]
        public int RowNumber { get; set; }

        [DataMember(Name = "sheetNumber")]
        public string SheetNumber { get; set; }

        [DataMember(Name = "sheetName")]
        public string SheetName { get; set; }

        [DataMember(Name = "discipline")]
        public string Discipline { get; set; }

        /// <summary>
        /// Action is plain text on the wire, while PreviewRow and OperationRow hold it as an enum.
        /// </summary>
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Outcome of creating or updating sheets, with per-row results, warnings and a sheet count for
    /// the document.
    /// </summary>
    [DataContract]
    internal sealed class CreatePayload
    {
        [DataMember(Name = "createdCount")]
        public int CreatedCount { get; set; }

        [DataMember(Name = "updatedCount")]
        public int UpdatedCount { get; set; }

        [DataMember(Name = "skippedCount")]
        public int SkippedCount { get; set; }

        [DataMember(Name = "failedCount")]
        public int FailedCount { get; set; }

        [DataMember(Name = "parameterCreated")]
        public bool ParameterCreated { get; set; }

        [DataMember(Name = "documentSheetCount")]
        public int DocumentSheetCount { get; set; }

        [DataMember(Name = "rows")]
        public List<PreviewRowDto> Rows { get; set; }

        [DataMember(Name = "warnings")]
        public List<string> Warnings { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
