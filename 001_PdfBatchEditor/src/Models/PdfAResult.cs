/*
 * Totals for a PDF/A batch run: file counts, pass/fail tallies, elapsed time, per-file results and
 * (file, error) pairs.
 */
namespace PdfBatchEditor.Models;

public class PdfAResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int PassCount { get; set; }
    public int FailCount { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<PdfAFileResult> FileResults { get; set; } = [];
    public List<(string File, string Error)> FileErrors { get; } = [];
}
