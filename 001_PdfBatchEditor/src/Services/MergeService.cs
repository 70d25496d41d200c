/*
 * Combines the enabled entries of an ordered file list, each with its own page range, into one PDF
 * at a single output path, with optional bookmarks and a text watermark. Inputs are collected
 * first, then merged in a single call, and the merged bytes are written to disk before the
 * watermark step rewrites that file through a temporary copy. Failures other than cancellation
 * become the result's Error text plus a message, so callers check Success instead of catching.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class MergeService(IMessageService messages)
{
    private readonly IMessageService _messages = messages;

    /// <summary>
    /// Success is set only after the write and any watermark step succeed; OutputSize is the merged
    /// byte count from before watermarking.
    /// </summary>
    public async Task<MergeResult> ExecuteAsync(
        IReadOnlyList<MergeFileItem> files,
        string outputPath,
        bool addBookmarks,
        bool applyWatermark,
        string watermarkText,
        IProgress<MergeProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new MergeResult { OutputPath = outputPath };

        try
        {
            var outDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            var inputs = new List<PdfMergeInput>();
            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = files[i];
                // Disabled entries are skipped, but the index still counts them, so the "3/5"
                // progress text is based on the full list.
                if (!f.IsEnabled) continue;

                progress.Report(new MergeProgress
                {
                    CurrentFileIndex = i,
                    TotalFiles = files.Count,
                    StatusMessage = $"Reading {f.Name} ({i + 1}/{files.Count})"
                });

                // Each entry's page-range text is parsed with the same parser used elsewhere in
                // the services before its input is built.
                var range = FindReplaceService.ParsePageRange(f.PageRange);
                var input = PdfMergeInput.FromFile(f.FullPath, range);

                inputs.Add(input);
            }

            // With nothing enabled, the result returns with Success false and this error, and no
            // merge is attempted.
            if (inputs.Count == 0)
            {
                result.Error = "No files enabled for merge";
                return result;
            }

            progress.Report(new MergeProgress
            {
                CurrentFileIndex = files.Count,
                TotalFiles = files.Count,
                StatusMessage = "Merging..."
            });

            var merged = await PdfMerger.MergeAsync(inputs, ct, addBookmarks);

            await File.WriteAllBytesAsync(outputPath, merged, ct);

            // Watermarking needs both the flag and non-empty text.
            if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                await ApplyWatermarkAsync(outputPath, watermarkText);

            result.Success = true;
            result.OutputSize = merged.Length;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            result.Error = ExceptionFormatting.FormatShort(ex);
            _messages.AddError($"Merge: {result.Error}");
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new MergeProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>
    /// The watermark is written to a separate temp file and then copied over the merged output, so
    /// the library never reads and writes the same path; it runs without a cancellation token.
    /// </summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = TrialWatermark.Options();

        // A GUID in the name keeps concurrent runs from sharing a temp file.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // The temp file is removed even when watermarking or the copy throws; the exception
            // still reaches ExecuteAsync's catch.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
