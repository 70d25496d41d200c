/*
 * Plain result holders that a run fills and the views read: counts, elapsed time and per-file
 * detail. Security, Sign and Split keep failures as (File, Error) tuples. Bates and Watermark keep
 * a list of per-file result objects, Imposition describes its single output, and Rename has counts
 * only. QR, PDF/A, metadata and pipeline runs are represented here by per-file classes alone.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

// Run and per-file results of the batch tools, in the pattern of RedactResult / OptimizeResult.

public class SecurityResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers add to it, and a run with no failures leaves an empty
    /// list, never null.
    /// </summary>
    public List<(string File, string Error)> FileErrors { get; } = [];
}

public class SignResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<(string File, string Error)> FileErrors { get; } = [];
}

public class SplitResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    /// <summary>
    /// Counted apart from FilesProcessed because one split input can yield several output files.
    /// </summary>
    public int OutputFilesCreated { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<(string File, string Error)> FileErrors { get; } = [];
}

public class ImpositionResult
{
    /// <summary>
    /// One output rather than per-file rows: Success and Error cover the whole run.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    /// <summary>
    /// A long, so sizes past int's 2,147,483,647 still fit.
    /// </summary>
    public long OutputSize { get; set; }
    public int InputPages { get; set; }
    public int SheetsProduced { get; set; }
    public TimeSpan Elapsed { get; set; }
}

public class RenameResult
{
    public int FilesRenamed { get; set; }
    /// <summary>
    /// Skipped files are counted apart from failures; no error texts are kept.
    /// </summary>
    public int FilesSkipped { get; set; }
    public int FilesFailed { get; set; }
    public TimeSpan Elapsed { get; set; }
}

public class BatesResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalPagesStamped { get; set; }
    /// <summary>
    /// The run's overall number span; each BatesFileResult holds its own file's span.
    /// </summary>
    public int FirstNumber { get; set; }
    public int LastNumber { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<BatesFileResult> FileResults { get; } = [];
}

public class BatesFileResult
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable here and in the watermark and QR rows, while the PDF/A, metadata and pipeline rows
    /// use an empty string.
    /// </summary>
    public string? SourcePath { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int FirstNumber { get; set; }
    public int LastNumber { get; set; }
    public int PagesStamped { get; set; }
    public string Error { get; set; } = string.Empty;
    public List<string> Warnings { get; } = [];
}

public class WatermarkResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalPagesWatermarked { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<WatermarkFileResult> FileResults { get; } = [];
}

public class WatermarkFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string? SourcePath { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int PagesWatermarked { get; set; }
    /// <summary>
    /// Both counts are kept, so a row can show fewer pages stamped than the file has, for example 3
    /// of 10.
    /// </summary>
    public int TotalPages { get; set; }
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// One file's QR stamping row. Observable because the results grid listens for changes.
/// </summary>
public class QrCodeFileResult : ObservableObject
{
    public string FileName { get; set; } = string.Empty;
    public string? SourcePath { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int CodesDrawn { get; set; }
    public string FirstContent { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

public class PdfAFileResult
{
    public string Name { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    /// <summary>
    /// "Pass", "Fail", "Converted" or "Error".
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string DetectedLevel { get; set; } = string.Empty;
    /// <summary>
    /// Settable like MetadataFileResult.Changes, unlike the get-only lists of the run results.
    /// </summary>
    public List<PdfAIssue> Issues { get; set; } = [];
}

public class PdfAIssue
{
    public string Code { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Fixable { get; set; }
}

public class MetadataFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public bool Skipped { get; set; }
    /// <summary>
    /// Skipped and InfoSkipped are two separate flags beside Success; nothing in this class keeps
    /// them in step.
    /// </summary>
    public bool InfoSkipped { get; set; }
    public int FieldsChanged { get; set; }
    public int FieldsWritten { get; set; }
    /// <summary>
    /// Three separate counters, with Changes and Details holding text alongside them.
    /// </summary>
    public int FieldsRemoved { get; set; }
    public List<string> Changes { get; set; } = [];
    public string Details { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

public class PipelineFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    /// <summary>
    /// Kept next to Success and Error, so a failed row can still report how many steps finished.
    /// </summary>
    public int StepsCompleted { get; set; }
    public string Error { get; set; } = string.Empty;
}

public class CertificateInfo
{
    public string Subject { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public DateTime Expires { get; set; }
    /// <summary>
    /// Stored, not computed from Expires, so it stays whatever the filler set.
    /// </summary>
    public bool IsValid { get; set; }
}

/// <summary>
/// What a batch form fill made of its data file: which rows were read or skipped and how the
/// columns matched the form's fields. Written to the run's log.
/// </summary>
public class BatchDataAudit
{
    public string DataSourcePath { get; set; } = string.Empty;
    public int TotalRawRows { get; set; }
    /// <summary>
    /// HeaderLineNumber and the line lists hold line numbers in the data file, while TotalRawRows
    /// and the skip counters are counts.
    /// </summary>
    public int HeaderLineNumber { get; set; }
    public int DataRowsProcessed { get; set; }
    public int BlankRowsSkipped { get; set; }
    public int CommentRowsSkipped { get; set; }
    public List<int> BlankLineNumbers { get; } = [];
    public List<int> CommentLineNumbers { get; } = [];
    public List<int> RowsWithEmbeddedNewlines { get; } = [];
    public List<int> RowsWithNoMappedValues { get; } = [];
    public List<string> Headers { get; } = [];
    /// <summary>
    /// Each pair links a form field to a data column; the three lists after it record fields and
    /// columns that did not pair up.
    /// </summary>
    public List<(string Field, string Column)> MappedFields { get; } = [];
    public List<string> UnmappedFormFields { get; } = [];
    public List<string> UnusedCsvColumns { get; } = [];
    public List<string> MissingCsvColumns { get; } = [];
}
