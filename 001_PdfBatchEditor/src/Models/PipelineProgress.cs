namespace PdfBatchEditor.Models;

public class PipelineProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public int CurrentStepIndex { get; set; }
    public int TotalSteps { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// Page currently being processed inside the current step (1-based);
    /// 0 when the step reports no per-page progress.
    /// </summary>
    public int PageNumber { get; set; }

    /// <summary>Page count of the document currently being processed.</summary>
    public int PageCount { get; set; }

    /// <summary>
    /// Overall fraction of the run, from 0 to 1, or null when there is nothing to show. For
    /// example, with file index 1 of 4, step 2 of 5 and page 3 of 10, the step part is (2+0.3)/5 =
    /// 0.46 and the result is 1.46/4 = 0.365.
    /// </summary>
    public double? Completion
    {
        get
        {
            // With no files there is no denominator, so no value is reported.
            if (TotalFiles <= 0) return null;
            double stepFraction = 0;
            if (TotalSteps > 0)
            {
                // A zero page count means no per-page progress, so the step counts only from its
                // start.
                var within = PageCount > 0
                    ? Math.Clamp((double)PageNumber / PageCount, 0, 1)
                    : 0;
                stepFraction = Math.Clamp(
                    (CurrentStepIndex + within) / TotalSteps, 0, 1);
            }
            var progress = (CurrentFileIndex + stepFraction) / TotalFiles;
            // Zero progress gives null rather than 0, so the view can treat the start of a run as
            // having no known progress yet.
            return progress <= 0 ? null : Math.Clamp(progress, 0, 1);
        }
    }
}
