/*
 * EncryptAsync and DecryptAsync each wrap one PDF library call as a byte-array transform and pass
 * it to RunAsync, which processes the files one at a time in list order. For each file, RunAsync
 * resolves the output path with FindReplaceService.ResolveOutputPath, creates the output folder,
 * reads the source bytes, applies the transform and writes the result. The optional trial
 * watermark is stamped on whichever side of the transform is unencrypted. Progress is reported
 * before each file and once more at the end. Each error is recorded in the returned SecurityResult
 * and also sent to IMessageService.
 */
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Encrypts or decrypts a batch of PDFs with passwords. A failing file (a wrong password, a damaged
/// file) is counted and reported, and the batch goes on; only cancellation stops it.
/// </summary>
public class SecurityService
{
    /// <summary>
    /// Receives one full error message per failed file, in addition to the short entry in the
    /// result's FileErrors.
    /// </summary>
    private readonly IMessageService _messages;

    public SecurityService(IMessageService messages)
    {
        _messages = messages;
    }

    public Task<SecurityResult> EncryptAsync(
        List<PdfFileItem> files,
        string userPassword, string ownerPassword, PdfPermissionFlags permissions,
        OutputMode outputMode, string suffix, string folder, bool preserveSubfolders,
        bool applyWatermark, string watermarkText,
        IProgress<SecurityProgress> progress, CancellationToken ct)
    {
        // One options object is built per call and shared by every file, so the whole batch gets
        // the same passwords and permissions.
        var options = new PdfEncryptOptions
        {
            UserPassword = userPassword,
            OwnerPassword = ownerPassword,
            Permissions = MapPermissions(permissions)
        };
        // Passing true selects the "Encrypting" wording and stamps the watermark before the
        // transform.
        return RunAsync(files, true, bytes => PdfSecurity.Encrypt(bytes, options),
            outputMode, suffix, folder, preserveSubfolders, applyWatermark, watermarkText, progress, ct);
    }

    public Task<SecurityResult> DecryptAsync(
        List<PdfFileItem> files,
        string decryptPassword,
        OutputMode outputMode, string suffix, string folder, bool preserveSubfolders,
        bool applyWatermark, string watermarkText,
        IProgress<SecurityProgress> progress, CancellationToken ct)
    {
        // The single password is tried on every file. A file that does not open with it fails on
        // its own.
        return RunAsync(files, false, bytes => PdfSecurity.Decrypt(bytes, decryptPassword),
            outputMode, suffix, folder, preserveSubfolders, applyWatermark, watermarkText, progress, ct);
    }

    /// <summary>
    /// The app flags and the SDK permissions use the same bits.
    /// </summary>
    public static PdfPermissions MapPermissions(PdfPermissionFlags flags) => (PdfPermissions)(int)flags;

    private async Task<SecurityResult> RunAsync(
        List<PdfFileItem> files, bool encrypt, Func<byte[], byte[]> transform,
        OutputMode outputMode, string suffix, string folder, bool preserveSubfolders,
        bool applyWatermark, string watermarkText,
        IProgress<SecurityProgress> progress, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new SecurityResult();
        var verb = encrypt ? "Encrypting" : "Decrypting";
        // Both conditions are required: an empty watermarkText means no stamp, even when
        // applyWatermark is true.
        var stamp = applyWatermark && !string.IsNullOrEmpty(watermarkText);

        for (int i = 0; i < files.Count; i++)
        {
            // Cancellation is checked before each file, and also inside the reads and writes that
            // take ct.
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            // The index is zero-based and the message is one-based. For three files, the first
            // report has index 0 and shows "(1/3)".
            progress.Report(new SecurityProgress { CurrentFileIndex = i, TotalFiles = files.Count, StatusMessage = $"{verb} {file.Name} ({i + 1}/{files.Count})" });

            try
            {
                var outputPath = FindReplaceService.ResolveOutputPath(file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);
                var outDir = Path.GetDirectoryName(outputPath);
                // An empty directory name skips folder creation.
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                    Directory.CreateDirectory(outDir);

                // The whole source is in memory before outputPath is written, so the output may be
                // the source file itself.
                var bytes = await File.ReadAllBytesAsync(file.FullPath, ct);
                // An encrypted file can no longer be stamped, so the trial watermark goes on
                // before encryption and after decryption.
                if (stamp && encrypt)
                {
                    // The watermark service works on a file in place. The plain bytes are written
                    // to outputPath, stamped there, and read back for encryption.
                    await File.WriteAllBytesAsync(outputPath, bytes, ct);
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);
                    bytes = await File.ReadAllBytesAsync(outputPath, ct);
                }

                await File.WriteAllBytesAsync(outputPath, transform(bytes), ct);

                // After decryption the file at outputPath is plain, so it can be stamped in place.
                if (stamp && !encrypt)
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation stops the batch instead of being counted as a
                // failed file.
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                result.FileErrors.Add((file.Name, ExceptionFormatting.FormatShort(ex)));
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // The final report sets the index equal to the count, so a progress bar computed as
        // index/total reaches 1.
        progress.Report(new SecurityProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }
}
