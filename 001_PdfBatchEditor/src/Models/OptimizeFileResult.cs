/*
 * Per-file and batch outcomes of an optimize run, with successful file results and (file, error)
 * pairs kept in separate lists.
 */
namespace PdfBatchEditor.Models;

public class OptimizeFileResult
{
    public string Name { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public long OriginalSize { get; set; }
    public long OptimizedSize { get; set; }

    /// <summary>
    /// Example: 1,000,000 bytes shrunk to 750,000 gives 25; a larger output gives a negative value,
    /// and a zero original size returns 0 instead of dividing by zero.
    /// </summary>
    public double SavingPercent => OriginalSize > 0
        ? (1.0 - (double)OptimizedSize / OriginalSize) * 100.0
        : 0;
}

public class OptimizeResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public long TotalBytesSaved { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<OptimizeFileResult> FileResults { get; set; } = [];
    public List<(string File, string Error)> FileErrors { get; } = [];
}
