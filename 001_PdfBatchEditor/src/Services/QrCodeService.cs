/*
 * Stamps the files one after another, writing each stamp through a temporary file to the output
 * path that FindReplaceService resolves, then optionally putting the trial watermark on top. Every
 * file adds a QrCodeFileResult to the shared QrCodeResult. Progress is reported before each file
 * and once more at the end.
 */
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Stamps a QR code or barcode on a batch of PDFs per <see cref="QrCodeSettings"/>. Each file is
/// counted as processed or failed on its own; only cancellation stops the batch.
/// </summary>
public class QrCodeService
{
    private readonly IMessageService _messages;

    public QrCodeService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<QrCodeResult> ExecuteAsync(
        List<PdfFileItem> files,
        QrCodeSettings settings,
        OutputMode mode, string suffix, string folder, bool preserveSubfolders,
        bool applyWatermark, string watermarkText,
        IProgress<QrCodeProgress> progress, CancellationToken ct)
    {
        // Timing covers the whole loop, including files that fail.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new QrCodeResult();

        for (int i = 0; i < files.Count; i++)
        {
            // Checked only between files; the same token also goes into the stamp call for the
            // current file.
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new QrCodeProgress { CurrentFileIndex = i, TotalFiles = files.Count, StatusMessage = $"Adding codes to {file.Name} ({i + 1}/{files.Count})" });

            var fileResult = new QrCodeFileResult { FileName = file.Name, SourcePath = file.FullPath };
            try
            {
                var outputPath = FindReplaceService.ResolveOutputPath(file.FullPath, mode, suffix, folder, preserveSubfolders, file.SourceRoot);
                // A path with no folder part falls back to ".", so CreateDirectory always gets a
                // non-empty argument.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");

                // Options are built per file: the placeholders resolve against each file's name.
                var options = settings.ToOptions(Path.GetFileName(file.FullPath));
                // Assigned inside the callback that ViaTempAsync runs, and read only after that
                // call has been awaited.
                QrStampResult stamped = null!;
                await WatermarkService.ViaTempAsync(outputPath, async temp =>
                    stamped = await PdfQrStamp.ApplyQrStampAsync(file.FullPath, temp, options, ct));
                // Runs on the finished output file, after the stamp, and only when the flag is set
                // and the text is non-empty.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);

                fileResult.CodesDrawn = stamped.CodesDrawn;
                fileResult.FirstContent = stamped.FirstContent;
                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                result.FilesProcessed++;
                result.TotalCodes += stamped.CodesDrawn;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation stops the batch instead of being counted as one
                // failed file.
                throw;
            }
            catch (Exception ex)
            {
                fileResult.Error = ExceptionFormatting.FormatShort(ex);
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
            // Added for every file, whether it succeeded or failed, in input order.
            result.FileResults.Add(fileResult);
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // A final index equal to the total marks completion, for example 3 files report indices 0,
        // 1 and 2 and then 3.
        progress.Report(new QrCodeProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }
}
