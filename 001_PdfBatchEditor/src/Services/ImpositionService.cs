/*
 * Builds a print-ready N-up PDF from a list of input PDFs. Each file is wrapped as a merge input
 * while progress is reported per file, and the whole list goes to the PDF SDK's imposer with
 * options mapped from the settings. The returned bytes are written to the output path, and an
 * optional text watermark is then applied in place through a temporary file. The result carries
 * the output size, the summed page count, a computed sheet count and the elapsed time.
 * Cancellation escapes as an exception, while any other failure is recorded on the result and
 * posted to the message log.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Print-Shop N-up (imposition) — wraps Seltevan.PdfEditor.PdfImposer.NUpAsync.
/// </summary>
public class ImpositionService
{
    /// <summary>
    /// Receives a short error line prefixed with the feature name when imposition fails; successful
    /// runs post nothing.
    /// </summary>
    private readonly IMessageService _messages;

    public ImpositionService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Reads every input file into a PdfMergeInput, runs it through the SDK's N-up
    /// pipeline, optionally stamps a trial watermark, and writes the final PDF to
    /// outputPath. The number of sheets is computed from the input page counts.
    /// </summary>
    public async Task<ImpositionResult> ExecuteAsync(
        IReadOnlyList<PdfFileItem> files,
        string outputPath,
        ImpositionSettings settings,
        bool applyWatermark,
        string? watermarkText,
        IProgress<ImpositionProgress> progress,
        CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new ImpositionResult { OutputPath = outputPath };

        try
        {
            // Make sure the destination folder exists before the SDK output is written.
            var outDir = Path.GetDirectoryName(outputPath);
            // GetDirectoryName gives null or empty for a bare file name, so nothing is created and
            // the write lands relative to the current directory.
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            var inputs = new List<PdfMergeInput>();
            int inputPages = 0;

            for (int i = 0; i < files.Count; i++)
            {
                // Checked before each file is read; the resulting OperationCanceledException
                // reaches the caller through the rethrow below instead of becoming result.Error.
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                progress.Report(new ImpositionProgress
                {
                    CurrentFileIndex = i,
                    TotalFiles = files.Count,
                    StatusMessage = $"Reading {file.Name} ({i + 1}/{files.Count})"
                });

                inputs.Add(PdfMergeInput.FromFile(file.FullPath));
                // Zero or negative counts are treated as unknown and skipped, so InputPages and
                // the sheet count only reflect files with a known positive page count.
                if (file.Pages > 0)
                    inputPages += file.Pages;
            }

            // Returns with Success still false and only Error set.
            if (inputs.Count == 0)
            {
                result.Error = "No files selected";
                return result;
            }

            progress.Report(new ImpositionProgress
            {
                CurrentFileIndex = files.Count, TotalFiles = files.Count,
                StatusMessage = "Imposing pages..."
            });

            var imposeOpts = new ImpositionOptions
            {
                Rows = settings.Rows,
                Columns = settings.Columns,
                SheetSize = MapSheet(settings.Sheet),
                Landscape = settings.Landscape,
                MarginPoints = settings.MarginPoints,
                GutterPoints = settings.GutterPoints,
                DrawCutLines = settings.DrawCutLines
            };

            var bytes = await PdfImposer.NUpAsync(inputs, imposeOpts, ct);

            // The imposed document comes back whole in memory and must be on disk first, because
            // the watermark step works from file paths.
            await File.WriteAllBytesAsync(outputPath, bytes, ct);

            if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
            {
                await ApplyWatermarkAsync(outputPath, watermarkText!);
            }

            // Measured after the optional watermark, so the size is that of the final file.
            result.OutputSize = new FileInfo(outputPath).Length;
            result.InputPages = inputPages;

            // Sheets produced = ceil(input_pages / per_sheet).
            int perSheet = Math.Max(1, settings.Rows * settings.Columns);
            // Integer ceiling division: 3 rows × 2 columns gives 6 per sheet, so 14 pages give (14
            // + 5) / 6 = 3 sheets. The Max(1, …) above keeps a zero product from dividing by zero.
            result.SheetsProduced = inputPages > 0 ? (inputPages + perSheet - 1) / perSheet : 0;

            result.Success = true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches the caller; otherwise the general catch below
            // would report it as an ordinary error.
            throw;
        }
        catch (Exception ex)
        {
            result.Error = ExceptionFormatting.FormatShort(ex);
            _messages.AddError($"Print Layout: {result.Error}");
        }

        stopwatch.Stop();
        result.Elapsed = stopwatch.Elapsed;
        progress.Report(new ImpositionProgress
        {
            CurrentFileIndex = files.Count, TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>
    /// Any sheet value without its own case falls back to Letter.
    /// </summary>
    private static PdfPageSize MapSheet(ImpositionSheet sheet) => sheet switch
    {
        ImpositionSheet.Letter => PdfPageSize.Letter,
        ImpositionSheet.Legal => PdfPageSize.Legal,
        ImpositionSheet.A4 => PdfPageSize.A4,
        _ => PdfPageSize.Letter
    };

    /// <summary>
    /// Bake a watermark onto the already-imposed PDF. The watermark goes after
    /// imposition so it is applied to the final sheets.
    /// </summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var watermarkOptions = TrialWatermark.Options();
        // The watermark reads the imposed file and writes a uniquely named temp file, which is
        // then copied over the original. The finally block removes the temp file even when
        // watermarking or the copy throws. CancellationToken.None means the caller's token cannot
        // interrupt this step.
        var tempPath = Path.Combine(Path.GetTempPath(), $"pbe_imp_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, tempPath, watermarkText, watermarkOptions, CancellationToken.None);
            File.Copy(tempPath, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }
}
