/*
 * Optimizes a batch of PDF files one by one and collects per-file sizes, failures and the total
 * time. Before any file is read, one probe checks that the output folders can be written; if it
 * fails, the whole batch is counted as failed and returned at once. Otherwise the profile settings
 * become one options object shared by every file. For each file, progress is reported, the output
 * path is resolved and its folder created, and the bytes are optimized in memory and written out.
 * An optional watermark pass follows.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class OptimizeService
{
    private readonly IMessageService _messages;

    public OptimizeService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<OptimizeResult> ExecuteAsync(
        List<PdfFileItem> files,
        OptimizeProfile profile,
        int imageDpi,
        int jpegQuality,
        bool compressStreams,
        bool removeMetadata,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<OptimizeProgress> progress,
        CancellationToken ct)
    {
        var sw     = Stopwatch.StartNew();
        var result = new OptimizeResult();

        // If the probe fails, no file is touched and the final "Done" progress is never reported.
        var (probeOk, badFolder, probeMsg) = WriteAccessProbe.ProbeOutputDirs(
            files, outputMode, suffix, folder, preserveSubfolders, _messages, "Optimize");
        if (!probeOk)
        {
            result.FilesFailed = files.Count;
            result.FileErrors.Add((badFolder, probeMsg));
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            return result;
        }

        // Built once outside the loop because it depends only on the settings, not on the file.
        var options = BuildOptions(profile, imageDpi, jpegQuality, compressStreams, removeMetadata);

        for (int i = 0; i < files.Count; i++)
        {
            // Cancellation is checked between files here, and within a file only by the read and
            // write calls that take the token.
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            // CurrentFileIndex is zero-based while the message is one-based: i = 0 of 3 files
            // shows "(1/3)".
            progress.Report(new OptimizeProgress
            {
                CurrentFileIndex = i,
                TotalFiles       = files.Count,
                CurrentFileName  = file.Name,
                StatusMessage    = $"Optimizing {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                string outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);

                // GetDirectoryName can give null or empty for a root or bare name, and then no
                // folder is created.
                string? dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // The whole file is held in memory, and sizes are byte counts of the arrays.
                byte[] sourceBytes = await File.ReadAllBytesAsync(file.FullPath, ct);
                int originalSize = sourceBytes.Length;

                byte[] optimizedBytes = PdfOptimizer.Optimize(sourceBytes, options);
                await File.WriteAllBytesAsync(outputPath, optimizedBytes, ct);
                int optimizedSize = optimizedBytes.Length;

                // Saved can be negative when the output grows: 1000 bytes becoming 1200 gives
                // -200. The file result keeps both sizes, but the total adds Math.Max(0, -200) =
                // 0.
                int saved = originalSize - optimizedSize;
                result.FileResults.Add(new OptimizeFileResult
                {
                    Name          = file.Name,
                    SourcePath    = file.FullPath,
                    OriginalSize  = originalSize,
                    OptimizedSize = optimizedSize
                });
                result.TotalBytesSaved += Math.Max(0, saved);

                // The stamp goes onto the already written output after the sizes are recorded, so
                // OptimizedSize does not include the watermark.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkAsync(outputPath, watermarkText);

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancelling stops the whole batch instead of being counted as
                // one failed file.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error marks just this file as failed, keeps its full path and message,
                // logs a formatted error, and moves on to the next file.
                result.FilesFailed++;
                result.FileErrors.Add((file.FullPath, ex.Message));
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        // An index equal to the file count marks completion.
        progress.Report(new OptimizeProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles       = files.Count,
            StatusMessage    = "Done"
        });

        return result;
    }

    // Map the user settings onto the library options.
    private static PdfOptimizeOptions BuildOptions(
        OptimizeProfile profile, int imageDpi, int jpegQuality,
        bool compressStreams, bool removeMetadata)
    {
        // The preset profiles ignore the user's numbers, and only Custom passes them through.
        // Print sets no RemoveDuplicateObjects, so the options default applies. In Custom, a DPI
        // of 0 or less turns downsampling off. An unlisted profile gets default options.
        return profile switch
        {
            // Smallest: downsample hard, compress, drop metadata.
            OptimizeProfile.Web => new PdfOptimizeOptions
            {
                MaxImageDpi          = 72,
                DownsampleImages     = true,
                CompressStreams      = true,
                RemoveMetadata       = true,
                RemoveDuplicateObjects = true
            },

            OptimizeProfile.Balanced => new PdfOptimizeOptions
            {
                MaxImageDpi          = 150,
                DownsampleImages     = true,
                CompressStreams      = true,
                RemoveMetadata       = false,
                RemoveDuplicateObjects = true
            },

            // Print-ready: light touch, no downsampling.
            OptimizeProfile.Print => new PdfOptimizeOptions
            {
                MaxImageDpi          = 300,
                DownsampleImages     = false,
                CompressStreams      = false,
                RemoveMetadata       = false
            },

            // Custom: user numbers straight through.
            OptimizeProfile.Custom => new PdfOptimizeOptions
            {
                MaxImageDpi      = imageDpi,
                DownsampleImages = imageDpi > 0,
                JpegQuality      = jpegQuality,
                CompressStreams  = compressStreams,
                RemoveMetadata   = removeMetadata
            },

            _ => new PdfOptimizeOptions()
        };
    }

    // The stamp is a second pass onto a temp file, then copied over the output.
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = TrialWatermark.Options();
        string temp  = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");

        try
        {
            // CancellationToken.None is passed, so a stamp that has started is not cancelled. The
            // GUID in the temp name keeps separate calls from sharing a file.
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // Runs whether stamping or copying failed, so the temp file does not stay behind.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
