using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Builds the extra lines of a Find/Replace trial-usage ticket (<see cref="LicenseGuard.TrackTrialUsage"/>):
/// counts only, never the searched text.
/// </summary>
public static class TrialTelemetryFormatter
{
    public static string BuildBatchMergeDetail(List<FindReplacePair> pairs, int totalReplacements = 0, int rowCount = 0, int documents = 0)
        => $"Mode: Batch merge\nPairs: {pairs.Count}\nRows: {rowCount}\nDocuments: {documents}\nReplacements: {totalReplacements}";

    public static string BuildFindReplaceDetail(List<FindReplacePair> pairs, int totalReplacements = 0, int imageQueueCount = 0, int? imageReplacements = null)
        => $"Mode: Find/Replace\nPairs: {pairs.Count}\nRegex pairs: {pairs.Count(p => p.IsRegex)}\nReplacements: {totalReplacements}\n"
           + $"Images queued: {imageQueueCount}\nImage replacements: {imageReplacements?.ToString() ?? "n/a"}";
}
