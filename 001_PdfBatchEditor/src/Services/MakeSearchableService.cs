/*
 * Runs OCR over a list of PDFs one file at a time, writing a searchable copy to each resolved
 * output path and gathering per-file and per-page statistics into one batch result. A single
 * write-access probe over all output directories runs first and either lets the batch go ahead or
 * marks every file failed. Each file is then inspected page by page. Files with no image-only page
 * are copied unchanged, and the rest go through the OCR pipeline, with its page progress forwarded
 * to the caller. A file that throws is recorded and the loop moves on, but cancellation ends the
 * whole batch.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using Seltevan.PdfOcr;
using Seltevan.PdfOcr.Apple;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class MakeSearchableService(IMessageService messages)
{
    private readonly IMessageService _messages = messages;

    /// <summary>
    /// Each file that is attempted ends in exactly one of FilesProcessed, FilesSkippedAsDigital or
    /// FilesFailed; lowConfidenceThreshold is used only to flag pages after OCR.
    /// </summary>
    public async Task<MakeSearchableBatchResult> ExecuteAsync(
        List<PdfFileItem> files,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        int dpi,
        string[]? languages,
        double lowConfidenceThreshold,
        IProgress<MakeSearchableProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var batch = new MakeSearchableBatchResult();

        // Probing once up front makes an unwritable destination fail before any file is inspected
        // or OCRd; outputDir and writeErr are read only on the failure path.
        var (writeOk, outputDir, writeErr) = WriteAccessProbe.ProbeOutputDirs(
            files,
            outputMode,
            suffix,
            folder,
            preserveSubfolders,
            _messages,
            "Make Searchable");
        if (!writeOk)
        {
            // No file is attempted: all of them count as failed and a single FileErrors entry
            // carries the probed directory and reason, so 12 inputs give FilesFailed = 12 and one
            // error entry.
            batch.FilesFailed = files.Count;
            batch.FileErrors.Add((outputDir, writeErr));
            sw.Stop();
            batch.Elapsed = sw.Elapsed;
            return batch;
        }

        // One options object serves every file in the batch; Languages may be null.
        var options = new OcrOptions
        {
            DpiForRasterization = dpi,
            Languages = languages
        };

        for (int i = 0; i < files.Count; i++)
        {
            // Cancellation is checked here only between files; inside a file it depends on the
            // token handed to the OCR call.
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new MakeSearchableProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                Phase = "Inspecting",
                StatusMessage = $"Inspecting {file.Name} ({i + 1}/{files.Count})"
            });

            // The result is created before the try block so the catch can still record the file
            // name and source path when inspection or OCR throws.
            var fileResult = new MakeSearchableFileResult
            {
                FileName = file.Name,
                SourcePath = file.FullPath
            };

            try
            {
                // Pre-inspect: detect what's in the PDF before deciding to OCR
                var pageInfos = PdfInspector.AnalyzePages(file.FullPath);
                var docKind = PdfInspector.ClassifyDocument(file.FullPath);

                // Page details are filled from inspection before any OCR so the later OCR stats
                // can be merged into them by page number.
                foreach (var p in pageInfos)
                {
                    fileResult.PageDetails.Add(new MakeSearchablePageDetail
                    {
                        PageNumber = p.PageNumber,
                        DetectedKind = p.Kind,
                        TextCharCount = p.TextCharCount,
                        ImageCoverageRatio = p.ImageCoverageRatio,
                        HasInvisibleTextLayer = p.HasInvisibleTextLayer
                    });
                }

                // Resolve output path; make sure the target directory exists
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);
                // Folder outputs, including preserved subfolders, may point at a directory that
                // doesn't exist yet; an empty directory name from a bare file name is skipped.
                var outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                    Directory.CreateDirectory(outDir);

                // Short-circuit: if no page is image-only, a digital PDF, or already OCRd,
                // nothing to OCR. Just copy the file to the output destination and move on.
                var scannedCount = pageInfos.Count(p => p.Kind == PageContentKind.ImageOnly);
                if (scannedCount == 0)
                {
                    // When the output resolves to the source itself (compared case-insensitively),
                    // a copy would be a self-copy, so the file is left in place and still counted
                    // as skipped.
                    if (!string.Equals(file.FullPath, outputPath, StringComparison.OrdinalIgnoreCase))
                        File.Copy(file.FullPath, outputPath, overwrite: true);

                    fileResult.Success = true;
                    fileResult.DocumentKind = docKind;
                    fileResult.PagesProcessed = 0;
                    fileResult.PagesSkipped = pageInfos.Count;
                    // A skipped file gets full confidence so ConfidenceDisplay shows "100%" rather
                    // than the dash used for zero.
                    fileResult.AverageConfidence = 1.0;
                    fileResult.WasShortCircuited = true;
                    batch.FilesSkippedAsDigital++;
                    batch.FileResults.Add(fileResult);

                    progress.Report(new MakeSearchableProgress
                    {
                        CurrentFileIndex = i,
                        TotalFiles = files.Count,
                        CurrentFileName = file.Name,
                        Phase = "Skipped (no scanned pages)",
                        StatusMessage = $"{file.Name}: no scanned pages, no OCR needed"
                    });
                    continue;
                }

                // A for-loop variable is shared across iterations and Progress<T> may run its
                // handler later on the captured context, so reading i there could report a later
                // file's index.
                var fileIndex = i; // capture for lambda
                var nestedProgress = new Progress<OcrProgress>(p =>
                {
                    progress.Report(new MakeSearchableProgress
                    {
                        CurrentFileIndex = fileIndex,
                        TotalFiles = files.Count,
                        CurrentFileName = file.Name,
                        CurrentPage = p.PageNumber,
                        TotalPages = p.TotalPages,
                        Phase = p.Phase,
                        StatusMessage = $"{file.Name} · page {p.PageNumber}/{p.TotalPages} · {p.Phase}"
                    });
                });

                // A new OCR provider and rasterizer are built for every file rather than shared
                // across the batch.
                var ocrProvider = new VisionOcrProvider(true, true);
                var rasterizer = new ApplePdfRasterizer();

                var result = await PdfOcr.MakeSearchableAsync(
                    file.FullPath,
                    outputPath,
                    options,
                    nestedProgress,
                    ocrProvider,
                    rasterizer,
                    ct);

                fileResult.Success = true;
                fileResult.DocumentKind = docKind;
                fileResult.PagesProcessed = result.PagesProcessed;
                fileResult.PagesSkipped = result.PagesSkipped;
                fileResult.AverageConfidence = result.AverageConfidence;

                // Attach per-page OCR stats onto the detected page details
                foreach (var p in result.Pages)
                {
                    // Looks up the inspected page with the same number; an OCR page with no
                    // matching detail still takes part in the low-confidence check below.
                    var detail = fileResult.PageDetails.FirstOrDefault(d => d.PageNumber == p.PageNumber);
                    if (detail != null)
                    {
                        detail.WasOcrd = p.WasOcrd;
                        detail.WordCount = p.WordCount;
                        detail.Confidence = p.Confidence;
                    }

                    // Only OCRd pages with confidence strictly between 0 and the threshold are
                    // flagged: with a threshold of 0.6, a page at 0.45 is listed, while pages at 0
                    // or 0.8 are not.
                    if (p.WasOcrd && p.Confidence > 0 && p.Confidence < lowConfidenceThreshold)
                        fileResult.LowConfidencePages.Add(p.PageNumber);
                }

                // Flag the silent-failure case: OCR ran but recognised nothing
                var wordCountSum = result.Pages
                    .Where(p => p.WasOcrd)
                    .Sum(p => p.WordCount);
                // Zero recognised words still leaves the file counted as processed and successful;
                // it only adds the warning text, the flag and a message.
                if (result.PagesProcessed > 0 && wordCountSum == 0)
                {
                    fileResult.ErrorMessage =
                        $"OCR ran on {result.PagesProcessed} page(s) but Apple Vision recognised 0 words. " +
                        "The output is a pass-through copy with no searchable text layer. " +
                        "Try increasing Rasterization DPI (e.g. 400–600) or check the file isn't a photo-heavy scan.";
                    fileResult.HasZeroWordWarning = true;
                    _messages.AddWarning($"{file.Name}: OCR produced 0 words. See Results panel.");
                }

                batch.FilesProcessed++;
                batch.TotalPagesOcrd += result.PagesProcessed;
                batch.TotalPagesSkipped += result.PagesSkipped;
                batch.FileResults.Add(fileResult);
            }
            catch (OperationCanceledException)
            {
                // Rethrowing makes cancellation abort the batch instead of being counted as a file
                // failure, so neither the final Done report nor Elapsed is produced.
                throw;
            }
            catch (Exception ex)
            {
                fileResult.Success = false;
                fileResult.ErrorMessage = $"{ex.GetType().Name}: {ex.Message}";
                batch.FileResults.Add(fileResult);
                batch.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        batch.Elapsed = sw.Elapsed;
        // CurrentFileIndex equal to TotalFiles, one past the last index, marks the batch as
        // finished.
        progress.Report(new MakeSearchableProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            Phase = "Done",
            StatusMessage = "Done"
        });

        return batch;
    }
}

/// <summary>
/// An immutable snapshot sent through IProgress; every report builds a new instance.
/// </summary>
public class MakeSearchableProgress
{
    public int CurrentFileIndex { get; init; }
    public int TotalFiles { get; init; }
    public string CurrentFileName { get; init; } = string.Empty;
    public int CurrentPage { get; init; }
    public int TotalPages { get; init; }
    public string Phase { get; init; } = string.Empty;
    public string StatusMessage { get; init; } = string.Empty;
}

/// <summary>
/// FileResults holds one entry per attempted file, while FileErrors is filled only by the
/// write-probe failure.
/// </summary>
public class MakeSearchableBatchResult
{
    public int FilesProcessed { get; set; }
    public int FilesSkippedAsDigital { get; set; }
    public int FilesFailed { get; set; }
    public int TotalPagesOcrd { get; set; }
    public int TotalPagesSkipped { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<MakeSearchableFileResult> FileResults { get; } = new();
    public List<(string Path, string Reason)> FileErrors { get; } = new();
}

public class MakeSearchablePageDetail
{
    public int PageNumber { get; set; }
    public PageContentKind DetectedKind { get; set; }
    public int TextCharCount { get; set; }
    public double ImageCoverageRatio { get; set; }
    public bool HasInvisibleTextLayer { get; set; }
    public bool WasOcrd { get; set; }
    public int WordCount { get; set; }
    public double Confidence { get; set; }
}

public class MakeSearchableFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public DocumentContentKind DocumentKind { get; set; }
    public int PagesProcessed { get; set; }
    public int PagesSkipped { get; set; }
    /// <summary>OCR confidence for this file, 0..1.</summary>
    public double AverageConfidence { get; set; }
    /// <summary>
    /// Page numbers are added in the order the OCR result lists its pages.
    /// </summary>
    public List<int> LowConfidencePages { get; } = new();
    public List<MakeSearchablePageDetail> PageDetails { get; } = new();
    public bool WasShortCircuited { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// True when the OCR pipeline ran but Apple Vision recognised zero words across
    /// all rasterized pages. Lets the Results panel and callers distinguish "silently
    /// returned an unsearchable pass-through" from a legitimate no-op.
    /// </summary>
    public bool HasZeroWordWarning { get; set; }

    /// <summary>
    /// Any kind not listed falls back to the enum's own name.
    /// </summary>
    public string KindDisplay => DocumentKind switch
    {
        DocumentContentKind.Digital => "Digital",
        DocumentContentKind.Scanned => "Scanned",
        DocumentContentKind.Mixed => "Mixed",
        _ => DocumentKind.ToString()
    };

    /// <summary>
    /// Written as !(x &gt; 0) so zero, negative and NaN all show a dash; 0.874 becomes "87%".
    /// </summary>
    public string ConfidenceDisplay => !(AverageConfidence > 0) ? "—" : $"{AverageConfidence * 100:F0}%";

    /// <summary>
    /// Pages 3 and 7 give "Review p.3,7"; an empty list gives an empty string.
    /// </summary>
    public string LowConfidenceSummary => LowConfidencePages.Count switch
    {
        0 => string.Empty,
        _ => "Review p." + string.Join(",", LowConfidencePages)
    };

    public bool HasLowConfidence => LowConfidencePages.Count > 0;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
}
