/*
 * Signs a batch of PDF files with a certificate from a PKCS#12 (.pfx) file, optionally stamping a
 * text watermark first, and can also load a certificate on its own to describe it. SignAsync works
 * through the files one at a time. For each file it resolves the output path, reads the source
 * bytes, watermarks them if asked, signs, and writes the result. A file that fails is counted and
 * reported through the message service, and the batch moves on; cancellation stops the whole
 * batch.
 */
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;
using System.Security.Cryptography.X509Certificates;

namespace PdfBatchEditor.Services;

public class SignService
{
    private readonly IMessageService _messages;

    public SignService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Opens the .pfx only to read its details; the certificate is disposed on return, so only the
    /// copied strings and dates survive. IsValid is true only while the current local time lies
    /// between NotBefore and NotAfter. Any load failure, such as a wrong password or a missing
    /// file, becomes an error message and a null result rather than an exception.
    /// </summary>
    public CertificateInfo? LoadCertificate(string pfxPath, string password)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(
                pfxPath, password, X509KeyStorageFlags.DefaultKeySet);
            return new CertificateInfo
            {
                Subject = certificate.Subject,
                Serial = certificate.SerialNumber,
                Expires = certificate.NotAfter,
                IsValid = certificate.NotAfter > DateTime.Now && certificate.NotBefore <= DateTime.Now,
                Thumbprint = certificate.Thumbprint
            };
        }
        catch (Exception ex)
        {
            _messages.AddError("Certificate load: " + ExceptionFormatting.FormatShort(ex));
            return null;
        }
    }

    public async Task<SignResult> SignAsync(
        List<PdfFileItem> files,
        string certificatePath, string certificatePassword,
        SignatureType signatureType, string reason, string location,
        OutputMode outputMode, string suffix, string folder, bool preserveSubfolders,
        bool applyWatermark, string watermarkText,
        IProgress<SignProgress> progress, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new SignResult();

        for (int i = 0; i < files.Count; i++)
        {
            // Checked once before each file, so a cancel request takes effect between files or at
            // the awaited I/O calls.
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new SignProgress { CurrentFileIndex = i, TotalFiles = files.Count, CurrentFileName = file.Name, StatusMessage = $"Signing {file.Name} ({i + 1}/{files.Count})" });

            try
            {
                // Output naming and placement follow the same rules as FindReplaceService; the
                // parent directory is created when it is missing.
                var outputPath = FindReplaceService.ResolveOutputPath(file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);
                var outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                    Directory.CreateDirectory(outDir);

                var pdfBytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                // The certificate is loaded again from disk for every file and disposed at the end
                // of that iteration.
                using var cert = X509CertificateLoader.LoadPkcs12FromFile(certificatePath, certificatePassword, X509KeyStorageFlags.DefaultKeySet);
                // The watermark goes on before signing, so the signature covers the stamped bytes.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                {
                    // The watermark step works on files, not bytes, so the source bytes are
                    // written to the output path, stamped in place, and read back. The signed
                    // bytes then overwrite that same file.
                    await File.WriteAllBytesAsync(outputPath, pdfBytes, ct);
                    await ApplyWatermarkAsync(outputPath, watermarkText);
                    pdfBytes = await File.ReadAllBytesAsync(outputPath, ct);
                }

                var options = new PdfSignOptions
                {
                    Certificate = cert,
                    Reason = reason,
                    Location = location,
                    Visible = signatureType == SignatureType.Visible
                };

                var signed = PdfSigner.Sign(pdfBytes, options);
                await File.WriteAllBytesAsync(outputPath, signed, ct);

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation ends the batch instead of being counted as a failed
                // file.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is counted and logged, and the loop goes on to the next file.
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // A final report with the index equal to the file count marks the batch as finished.
        progress.Report(new SignProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// FileShare.ReadWrite allows reading a file that another process still holds open for writing.
    /// The buffer is sized from the length at open time, and ReadExactlyAsync throws if fewer bytes
    /// arrive; an empty file yields an empty array.
    /// </summary>
    private static async Task<byte[]> ReadFileBytesSharedAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buffer = new byte[fs.Length];
        await fs.ReadExactlyAsync(buffer, ct);
        return buffer;
    }

    /// <summary>
    /// The watermark is written to a uniquely named temp file and then copied over the original.
    /// The finally block removes the temp file even on failure. CancellationToken.None means a
    /// started watermark runs to completion.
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
