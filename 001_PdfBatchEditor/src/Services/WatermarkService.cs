/*
 * ExecuteAsync turns the UI values into one PdfWatermarkOptions using PipelineService's mappers.
 * For each file it resolves the output path, reads the page count, and writes the watermarked copy
 * through ViaTempAsync. When trial mode is on, ApplyTrialWatermarkAsync then stamps a second
 * watermark in the fixed TrialWatermark style onto the finished output, also through ViaTempAsync.
 * Every file adds a WatermarkFileResult to the result, whether it succeeded or failed. Progress is
 * reported before each file and once more at the end.
 */
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Stamps a text watermark on a batch of PDFs. Each file is counted as processed or failed on its
/// own; only cancellation stops the batch.
/// </summary>
public class WatermarkService
{
    private readonly IMessageService _messages;

    public WatermarkService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Opacity is clamped to 0–1, so 1.5 becomes 1. A null PageRange from the parser means every
    /// page, as the count below assumes.
    /// </summary>
    public async Task<WatermarkResult> ExecuteAsync(
        List<PdfFileItem> files,
        string text,
        WatermarkPlacement placement,
        double fontSize,
        double opacity,
        string colorHex,
        string pageRange,
        OutputMode outputMode, string suffix, string folder, bool preserveSubfolders,
        bool applyWatermark, string trialText,
        IProgress<WatermarkProgress> progress, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new WatermarkResult();
        // Same mapping as the pipeline's Watermark step.
        var options = new PdfWatermarkOptions
        {
            Position = PipelineService.MapWatermarkPlacement(placement),
            FontSize = fontSize,
            Opacity = Math.Clamp(opacity, 0d, 1d),
            TextColor = PipelineService.ParseHexColor(colorHex),
            PageRange = PipelineService.ParsePageRange(pageRange),
        };

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new WatermarkProgress { CurrentFileIndex = i, TotalFiles = files.Count, StatusMessage = $"Watermarking {file.Name} ({i + 1}/{files.Count})" });

            var fileResult = new WatermarkFileResult { FileName = file.Name, SourcePath = file.FullPath };
            try
            {
                var outputPath = FindReplaceService.ResolveOutputPath(file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);
                // When GetDirectoryName returns null, the fallback "." already exists, and
                // CreateDirectory does nothing for an existing folder.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");

                // The page count comes from the source before any writing, and is used only for
                // the pages-watermarked figure.
                fileResult.TotalPages = PdfInspector.Inspect(file.FullPath).PageCount;
                // The user's watermark is written first, and the trial stamp goes on top of the
                // finished output.
                await ViaTempAsync(outputPath, temp => PdfWatermark.AddTextAsync(file.FullPath, temp, text, options, ct));
                if (applyWatermark && !string.IsNullOrEmpty(trialText))
                    await ApplyTrialWatermarkAsync(outputPath, trialText);

                // Only listed pages that exist in the file are counted. For example, with pages 1,
                // 2, 5 and 9 and a six-page file, three pages are counted.
                fileResult.PagesWatermarked = options.PageRange == null
                    ? fileResult.TotalPages
                    : options.PageRange.Count(p => p <= fileResult.TotalPages);
                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                result.FilesProcessed++;
                result.TotalPagesWatermarked += fileResult.PagesWatermarked;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The short form goes into the per-file result and the full form goes to the
                // message list.
                fileResult.Error = ExceptionFormatting.FormatShort(ex);
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
            // Added on success and on failure, so FileResults has one entry per file that was
            // reached.
            result.FileResults.Add(fileResult);
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new WatermarkProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Stamps the trial text on the file in place.
    /// </summary>
    internal static Task ApplyTrialWatermarkAsync(string filePath, string watermarkText) =>
        ViaTempAsync(filePath, temp => PdfWatermark.AddTextAsync(filePath, temp, watermarkText, TrialWatermark.Options(), CancellationToken.None));

    /// <summary>
    /// Lets writeTemp write a unique temp file, then copies it to outputPath, so the output may be
    /// the input file itself. The temp file is removed on every path, including failure.
    /// </summary>
    internal static async Task ViaTempAsync(string outputPath, Func<string, Task> writeTemp)
    {
        // The GUID in N format gives 32 hex digits, so concurrent calls never share a temp name.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await writeTemp(temp);
            // The copy runs only if writeTemp finished. If writeTemp throws, outputPath stays
            // untouched.
            File.Copy(temp, outputPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
