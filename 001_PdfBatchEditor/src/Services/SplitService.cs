/*
 * Splits each PDF in a batch into several output PDFs, either along its bookmarks or by page sets
 * built from ranges, single pages or fixed-size chunks. ExecuteAsync handles one file at a time
 * and picks the target folder. Bookmark mode takes finished segments straight from the splitter;
 * the other modes build page lists with BuildPageSets and extract each list. FormatOutputName
 * turns each part into a file name, and an optional text watermark is stamped on each written
 * part. Per-file failures are counted and logged without stopping the batch, while cancellation
 * ends it.
 */
using System.Linq;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class SplitService
{
    private readonly IMessageService _messages;

    public SplitService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<SplitResult> ExecuteAsync(
        List<PdfFileItem> files,
        SplitMode mode,
        IReadOnlyList<SplitRange>? ranges,
        int everyNPages,
        int bookmarkMaxDepth,
        string namingPattern,
        string? outputFolder,
        SplitSaveTo saveTo,
        bool applyWatermark,
        string watermarkText,
        IProgress<SplitProgress> progress,
        CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new SplitResult();

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new SplitProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Splitting {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var baseName = Path.GetFileNameWithoutExtension(file.FullPath);
                // Parts go to the chosen folder only when ChooseFolder is selected and a non-blank
                // folder is given. Otherwise they go beside the source file, or into the current
                // directory when the path has no directory part.
                var targetFolder = saveTo == SplitSaveTo.ChooseFolder && !string.IsNullOrWhiteSpace(outputFolder)
                    ? outputFolder
                    : Path.GetDirectoryName(file.FullPath) ?? ".";

                if (!Directory.Exists(targetFolder))
                    Directory.CreateDirectory(targetFolder);

                var pdfBytes = await File.ReadAllBytesAsync(file.FullPath, ct);

                if (mode == SplitMode.Bookmarks)
                {
                    List<PdfBookmarkSegment> bookmarkSegments;
                    try
                    {
                        // The bookmark depth is raised to at least 1, so zero or negative settings
                        // still split at the top level.
                        bookmarkSegments = PdfSplitter.SplitByBookmarks(
                            pdfBytes,
                            new PdfSplitByBookmarksOptions { MaxDepth = Math.Max(1, bookmarkMaxDepth) });
                    }
                    catch (InvalidOperationException ex)
                    {
                        // The splitter signals an unusable bookmark tree with
                        // InvalidOperationException. That case counts as a failed file but is
                        // reported as a warning, and the file is skipped.
                        result.FilesFailed++;
                        _messages.AddWarning(file.Name + ": " + ex.Message);
                        continue;
                    }

                    var bmIndex = 1;
                    foreach (var seg in bookmarkSegments)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Each bookmark segment gets a running index and its start page for the
                        // pattern, and uses the segment's file name as the label.
                        var outputName = FormatOutputName(namingPattern, baseName, bmIndex, new[] { seg.StartPage }, seg.FileName);
                        var outputPath = Path.Combine(targetFolder, outputName + ".pdf");
                        await File.WriteAllBytesAsync(outputPath, seg.Data, ct);
                        if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                            await ApplyWatermarkAsync(outputPath, watermarkText);
                        result.OutputFilesCreated++;
                        bmIndex++;
                    }

                    result.FilesProcessed++;
                    continue;
                }

                // The page count comes from inspecting the file on disk, separately from the bytes
                // already read.
                var pageCount = PdfInspector.Inspect(file.FullPath).PageCount;
                // An empty list, such as Ranges mode with no ranges, writes no parts, yet the file
                // still counts as processed.
                var pageSets = BuildPageSets(mode, ranges, everyNPages, pageCount);

                var partIndex = 1;
                foreach (var (pages, label) in pageSets)
                {
                    ct.ThrowIfCancellationRequested();
                    var outputName = FormatOutputName(namingPattern, baseName, partIndex, pages, label);
                    var outputPath = Path.Combine(targetFolder, outputName + ".pdf");

                    var segment = PdfSplitter.ExtractPages(pdfBytes, pages);
                    await File.WriteAllBytesAsync(outputPath, segment, ct);

                    if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                        await ApplyWatermarkAsync(outputPath, watermarkText);

                    result.OutputFilesCreated++;
                    partIndex++;
                }

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation stops the batch rather than counting as a failure.
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new SplitProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Builds 1-based page lists for the page modes; any other mode, Bookmarks included, yields an
    /// empty list.
    /// </summary>
    private static List<(int[] pages, string? label)> BuildPageSets(
        SplitMode mode,
        IReadOnlyList<SplitRange>? ranges,
        int everyN,
        int pageCount)
    {
        var list = new List<(int[], string?)>();
        switch (mode)
        {
            case SplitMode.Ranges:
                if (ranges != null)
                {
                    foreach (var range in ranges)
                    {
                        // Each range is clamped to the document. With 6 pages, a range of 3–10
                        // becomes pages 3, 4, 5, 6, and a range lying wholly past the end is
                        // dropped, so no list is ever empty.
                        var from = Math.Max(1, range.From);
                        var to = Math.Min(pageCount, range.To);
                        if (from <= to)
                            list.Add((Enumerable.Range(from, to - from + 1).ToArray(), range.Label));
                    }
                }
                break;
            case SplitMode.Individual:
                for (var p = 1; p <= pageCount; p++)
                    list.Add((new[] { p }, null));
                break;
            case SplitMode.EveryN:
                // The chunk size is at least 1. With 7 pages and N = 3, the chunks are 1–3, 4–6
                // and 7.
                var step = Math.Max(1, everyN);
                for (int start = 1; start <= pageCount; start += step)
                {
                    var end = Math.Min(start + step - 1, pageCount);
                    list.Add((Enumerable.Range(start, end - start + 1).ToArray(), null));
                }
                break;
        }

        return list;
    }

    /// <summary>
    /// A non-blank label decides the name by itself as baseName_label, ignoring the pattern and the
    /// index.
    /// </summary>
    private static string FormatOutputName(string pattern, string baseName, int partIndex, int[] pages, string? label)
    {
        var safeLabel = SanitizeLabel(label);
        if (!string.IsNullOrEmpty(safeLabel))
            return baseName + "_" + safeLabel;

        // A blank pattern falls back to "{name}_part{n}", for example "report_part2".
        if (string.IsNullOrWhiteSpace(pattern))
            pattern = "{name}_part{n}";

        // {label} is always emptied here, because labelled parts returned earlier. {pages} becomes
        // "p5" for one page, or first–last such as "p4-6" for several. This relies on pages being
        // non-empty.
        return pattern
            .Replace("{name}", baseName)
            .Replace("{label}", string.Empty)
            .Replace("{n}", partIndex.ToString())
            .Replace("{pages}", pages.Length == 1 ? $"p{pages[0]}" : $"p{pages[0]}-{pages[^1]}");
    }

    /// <summary>
    /// Trims the label and replaces every character that is invalid in a file name with '_'; blank
    /// or null input gives an empty string.
    /// </summary>
    private static string SanitizeLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        return new string(label.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Same temp-file-then-copy approach as in SignService. The temp file is removed even on
    /// failure, and the watermark step ignores cancellation.
    /// </summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var wmOptions = TrialWatermark.Options();
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, wmOptions, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
