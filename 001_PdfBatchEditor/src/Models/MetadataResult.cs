/*
 * Tallies for a metadata batch run: file counts by outcome, fields removed and written, and
 * elapsed time, plus get-only per-file result and error lists that callers add entries to.
 */
using Seltevan.PdfEditor.Audit;

namespace PdfBatchEditor.Models;

public class MetadataResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int FilesSkipped { get; set; }
    public List<MetadataFileResult> FileResults { get; } = [];
    public List<(string FilePath, string Error)> FileErrors { get; } = [];
    public int FilesXmpOnly { get; set; }
    public int TotalFieldsRemoved { get; set; }
    public int TotalFieldsWritten { get; set; }
    public TimeSpan Elapsed { get; set; }
}
