/*
 * Runs regex redaction over a batch of PDFs. PreviewAsync runs PdfRedactor in count-only mode and
 * writes nothing. ExecuteAsync first probes the output folders for write access, then redacts each
 * file to its resolved output path. Both methods build one PdfRedaction per pattern, reuse that
 * list for every file, and add each redaction's Matches into per-pattern totals that end up in
 * RedactPattern.MatchCount. A file that throws is logged and skipped, but cancellation propagates.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Redaction by regex patterns: counts the matches, or takes the matched text out of the pages and
/// covers it with a black box (or writes the replacement text in its place).
/// </summary>
public class RedactService
{
    private readonly IMessageService _messages;

    public RedactService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Sets each pattern's MatchCount to its matches across the files, writing nothing; returns the
    /// total.
    /// </summary>
    public async Task<int> PreviewAsync(List<PdfFileItem> files, List<RedactPattern> patterns, IProgress<FindReplaceProgress> progress, CancellationToken ct)
    {
        // The replacement text does not matter when only counting, so it is empty.
        var redactions = ToRedactions(patterns, string.Empty);
        // Indexed like patterns and redactions, because ToRedactions keeps the pattern order.
        var counts = new int[patterns.Count];
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            Report(progress, i, files.Count, $"Scanning {file.Name} ({i + 1}/{files.Count})");
            try
            {
                var source = await File.ReadAllBytesAsync(file.FullPath, ct);
                // The token only keeps the work from starting; once Redact is running, it finishes
                // the file.
                await Task.Run(() => PdfRedactor.Redact(source, redactions, countOnly: true), ct);
                // Adds the Matches that each redaction holds after this file's run into the
                // running totals.
                for (int p = 0; p < patterns.Count; p++)
                    counts[p] += redactions[p].Matches;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A failed file adds nothing to the counts, and the preview continues with the
                // next file.
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }
        // Written only after the loop, so a cancelled preview leaves the previous MatchCount
        // values in place.
        for (int p = 0; p < patterns.Count; p++)
            patterns[p].MatchCount = counts[p];
        Report(progress, files.Count, files.Count, "Done");
        // For example, counts of 2, 0 and 5 return 7.
        return counts.Sum();
    }

    /// <summary>
    /// Redacts every file into its output path; also sets each pattern's MatchCount.
    /// </summary>
    public async Task<RedactResult> ExecuteAsync(
        List<PdfFileItem> files,
        List<RedactPattern> patterns,
        RedactStyle style,
        string replacementText,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new RedactResult();

        // Checked once, before any file is touched, so a folder that cannot be written fails the
        // whole batch up front.
        var (probeOk, badFolder, probeMsg) = WriteAccessProbe.ProbeOutputDirs(
            files, outputMode, suffix, folder, preserveSubfolders, _messages, "Redact");
        if (!probeOk)
        {
            // Every file is reported as failed even though none was attempted, with one error
            // entry that names the folder.
            result.FilesFailed = files.Count;
            result.FileErrors.Add((badFolder, probeMsg));
            result.Elapsed = sw.Elapsed;
            return result;
        }

        // Black box redacts with an empty replacement; ReplaceText writes the text in its place.
        var redactions = ToRedactions(patterns, style == RedactStyle.ReplaceText ? replacementText : string.Empty);
        var counts = new int[patterns.Count];
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            Report(progress, i, files.Count, $"Redacting {file.Name} ({i + 1}/{files.Count})");
            try
            {
                var outputPath = FindReplaceService.ResolveOutputPath(file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);
                var dir = Path.GetDirectoryName(outputPath);
                // Made only when the output path has a folder part that does not exist yet.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var source = await File.ReadAllBytesAsync(file.FullPath, ct);
                // The redacted document is built fully in memory and then written in one call.
                var redacted = await Task.Run(() => PdfRedactor.Redact(source, redactions), ct);
                await File.WriteAllBytesAsync(outputPath, redacted, ct);
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);

                // Counts are added only after a successful write, so a file that fails partway
                // contributes no matches.
                for (int p = 0; p < patterns.Count; p++)
                    counts[p] += redactions[p].Matches;
                // This file's redactions across all patterns, for example 3 and 1 matches add 4.
                result.TotalRedactions += redactions.Sum(r => r.Matches);
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                // Records the full path here, while the message service gets only the file name.
                result.FileErrors.Add((file.FullPath, ex.Message));
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        // Set after the loop, so a cancelled run leaves MatchCount unchanged.
        for (int p = 0; p < patterns.Count; p++)
            patterns[p].MatchCount = counts[p];
        sw.Stop();
        result.Elapsed = sw.Elapsed;
        Report(progress, files.Count, files.Count, "Done");
        return result;
    }

    // Every pattern is a regular expression.
    private static List<PdfRedaction> ToRedactions(List<RedactPattern> patterns, string replaceWith) =>
        patterns.Select(p => new PdfRedaction { Text = p.Pattern, IsRegex = true, ReplaceWith = replaceWith }).ToList();

    /// <summary>
    /// Shared by both methods; an index equal to the total marks completion.
    /// </summary>
    private static void Report(IProgress<FindReplaceProgress> progress, int index, int total, string status) =>
        progress.Report(new FindReplaceProgress { CurrentFileIndex = index, TotalFiles = total, StatusMessage = status });
}
