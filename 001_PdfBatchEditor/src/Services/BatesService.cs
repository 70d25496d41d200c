/*
 * Stamps Bates numbers on each file of a list in turn and gathers per-file and total counts into a
 * BatesResult. For each file it resolves the output path through
 * FindReplaceService.ResolveOutputPath and builds the stamp options from the caller's settings,
 * using the current counter as the start. PdfBatesStamp writes into the temporary path that
 * WatermarkService.ViaTempAsync hands it, and the trial watermark is added afterwards when asked
 * for. The counter is the only state carried from one file to the next. Cancellation ends the
 * whole batch, while any other error is stored on that file's result and sent to the message
 * service.
 */
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Bates-numbers a batch of PDFs in the given order. The counter runs on across the files, so a
/// 3-page first file starting at 1 leaves the second file starting at 4. A failing file is counted
/// and reported, and does not move the counter.
/// </summary>
public class BatesService
{
    private readonly IMessageService _messages;

    public BatesService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<BatesResult> ExecuteAsync(
        List<PdfFileItem> files,
        string prefix, string suffix, int startNumber, int digits,
        BatesPosition position, int fontSize, double marginInches, string confidentialityLabel,
        bool skipFirstPage, bool counterAdvancesOnSkippedPages, bool allowSignedInput,
        OutputMode outputMode, string outputSuffix, string outputFolder, bool preserveSubfolders,
        bool applyWatermark, string watermarkText,
        IProgress<BatesProgress> progress, CancellationToken ct,
        bool addQrCode)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new BatesResult();
        // Start numbers below 1 are raised to 1, as in the pipeline.
        int next = Math.Max(1, startNumber);
        result.FirstNumber = next;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            // The reported index is zero-based while the status text counts from 1, so the third
            // of five files shows index 2 and "(3/5)".
            progress.Report(new BatesProgress { CurrentFileIndex = i, TotalFiles = files.Count, StatusMessage = $"Stamping {file.Name} ({i + 1}/{files.Count})" });

            // FirstNumber is recorded before stamping, so a failed file still shows the number it
            // would have started at; its LastNumber stays unset.
            var fileResult = new BatesFileResult { Name = file.Name, SourcePath = file.FullPath, FirstNumber = next };
            try
            {
                var outputPath = FindReplaceService.ResolveOutputPath(file.FullPath, outputMode, outputSuffix, outputFolder, preserveSubfolders, file.SourceRoot);
                // SaveToFolder can point into subfolders that do not exist yet; a null directory
                // falls back to "." so CreateDirectory always gets an argument.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");

                var options = new BatesStampOptions
                {
                    Prefix = prefix ?? string.Empty,
                    Suffix = suffix ?? string.Empty,
                    StartNumber = next,
                    Digits = digits,
                    Position = MapPosition(position),
                    FontSize = fontSize,
                    MarginInches = (float)marginInches,
                    ConfidentialityLabel = string.IsNullOrWhiteSpace(confidentialityLabel) ? null : confidentialityLabel,
                    SkipFirstPage = skipFirstPage,
                    CounterAdvancesOnSkippedPages = counterAdvancesOnSkippedPages,
                    AllowSignedInput = allowSignedInput,
                    QrCode = addQrCode ? PairedQrCode() : null
                };
                // Set inside the callback below; if the callback throws, control goes to the catch
                // and none of the reads of it further down run.
                BatesStampResult stamped = null!;
                await WatermarkService.ViaTempAsync(outputPath, async temp =>
                    stamped = await PdfBatesStamp.ApplyBatesStampAsync(file.FullPath, temp, options, ct));
                // The watermark is applied to the finished output file after the stamped copy is
                // in place, and only when there is text to draw.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);

                fileResult.LastNumber = stamped.LastNumber;
                fileResult.PagesStamped = stamped.PagesStamped;
                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                // Example: a file stamped from next = 1 whose LastNumber is 3 moves next to 4 for
                // the following file. Only this success path moves the counter.
                next = stamped.LastNumber + 1;
                result.FilesProcessed++;
                result.TotalPagesStamped += stamped.PagesStamped;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than counted as a failure, so the batch stops
                // and no result is returned.
                throw;
            }
            catch (Exception ex)
            {
                fileResult.Error = ExceptionFormatting.FormatShort(ex);
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
            result.FileResults.Add(fileResult);
        }

        // The last number used; below FirstNumber when nothing was stamped.
        result.LastNumber = next - 1;
        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // The final report uses an index equal to the file count, one past the last real index, so
        // listeners can show completion.
        progress.Report(new BatesProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Every value not listed above, BottomRight included, maps to BottomRight.
    /// </summary>
    public static BatesStampPosition MapPosition(BatesPosition position) => position switch
    {
        BatesPosition.TopLeft => BatesStampPosition.TopLeft,
        BatesPosition.TopCenter => BatesStampPosition.TopCenter,
        BatesPosition.TopRight => BatesStampPosition.TopRight,
        BatesPosition.BottomLeft => BatesStampPosition.BottomLeft,
        BatesPosition.BottomCenter => BatesStampPosition.BottomCenter,
        _ => BatesStampPosition.BottomRight,
    };

    /// <summary>
    /// The QR code stamped beside each Bates number; it encodes that number.
    /// </summary>
    public static BatesQrCodeOptions PairedQrCode() => new();
}
