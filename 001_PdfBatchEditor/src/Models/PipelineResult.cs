/*
 * Summary of a pipeline run, with file and step counts, separate success flags for merge and
 * imposition output, and per-file results.
 */
namespace PdfBatchEditor.Models;

public class PipelineResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int StepsExecuted { get; set; }
    public bool MergeSuccess { get; set; }
    public bool ImpositionSuccess { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<PipelineFileResult> FileResults { get; } = [];
}
