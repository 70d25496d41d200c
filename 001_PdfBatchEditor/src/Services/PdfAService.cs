/*
 * Runs PDF/A validation or conversion over a batch of files, reporting progress before each file
 * and gathering per-file outcomes and counters into one PdfAResult. Both batch methods read each
 * file through a shared-read stream, map the app's level to the library's, and call PdfAConverter.
 * A per-file exception other than cancellation becomes an "Error" entry plus a message, so the
 * loop moves on to the next file. Cancellation is checked before each file and rethrown, so no
 * partial result is returned.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;
using PdfALevel = PdfBatchEditor.Models.PdfALevel;

namespace PdfBatchEditor.Services;

public class PdfAService
{
    private readonly IMessageService _messages;

    public PdfAService(IMessageService messages) => _messages = messages;

    /// <summary>
    /// Pass and fail counts cover only files the library validated, and FilesProcessed counts both
    /// of them. Files that threw count in FilesFailed instead, so for 5 files with 1 exception,
    /// PassCount + FailCount is 4.
    /// </summary>
    public async Task<PdfAResult> ValidateAsync(
        List<PdfFileItem> files,
        PdfALevel level,
        IProgress<PdfAProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new PdfAResult();

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new PdfAProgress
            {
                CurrentFileIndex = i, TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Validating {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var bytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                var seltevanLevel = MapLevel(level);
                // Each violation becomes an issue with severity "Error", and its Fixable value
                // comes from the library's CanAutoFix.
                var valResult = PdfAConverter.Validate(bytes, seltevanLevel);

                // DetectedLevel holds the requested level's name, not a level read from the file.
                var fileResult = new PdfAFileResult
                {
                    Name = file.Name,
                    SourcePath = file.FullPath,
                    Status = valResult.IsCompliant ? "Pass" : "Fail",
                    DetectedLevel = level.ToString(),
                };
                if (valResult.Violations != null)
                    foreach (var v in valResult.Violations)
                        fileResult.Issues.Add(new PdfAIssue
                        {
                            Code = v.Code ?? string.Empty,
                            Description = v.Message ?? string.Empty,
                            Severity = "Error",
                            Fixable = v.CanAutoFix
                        });

                result.FileResults.Add(fileResult);
                if (valResult.IsCompliant) result.PassCount++;
                else result.FailCount++;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.FilesFailed++;
                var desc = ExceptionFormatting.FormatShort(ex);
                result.FileResults.Add(new PdfAFileResult
                {
                    Name = file.Name,
                    SourcePath = file.FullPath,
                    Status = "Error",
                    Issues = { new PdfAIssue { Description = desc, Severity = "Error" } }
                });
                // The error goes both into the file's result and to the shared message service.
                _messages.AddError($"{file.Name}: {desc}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // A final report with CurrentFileIndex equal to TotalFiles tells listeners the batch is
        // finished; this is skipped when cancellation throws.
        progress.Report(new PdfAProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    public async Task<PdfAResult> ConvertAsync(
        List<PdfFileItem> files,
        PdfALevel level,
        OutputMode outputMode,
        string? suffix,
        string? folder,
        bool preserveSubfolders,
        IProgress<PdfAProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new PdfAResult();

        // Output directories are probed before any file is touched, so a write-access failure
        // stops the whole batch up front.
        var (outDirsOk, outDirsFailingPath, outDirsFailingMessage) =
            WriteAccessProbe.ProbeOutputDirs(files, outputMode, suffix, folder, preserveSubfolders, _messages, "PDF/A convert");
        if (!outDirsOk)
        {
            // Every file is counted as failed, but FileResults stays empty; the single failing
            // path and message go to FileErrors, and no "Done" progress is reported.
            result.FilesFailed = files.Count;
            result.FileErrors.Add((outDirsFailingPath!, outDirsFailingMessage!));
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            return result;
        }

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new PdfAProgress
            {
                CurrentFileIndex = i, TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Converting {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                // The output path depends on the mode, suffix, folder and subfolder option, and
                // file.SourceRoot is passed for preserving the subfolder layout.
                string outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);
                string? outDir = Path.GetDirectoryName(outputPath);
                // The target directory is created per file, because preserved subfolders can
                // differ from file to file.
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

                var bytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                var seltevanLevel = MapLevel(level);
                // The whole converted document is held in memory and written in one call, which
                // overwrites any existing file at outputPath.
                var converted = PdfAConverter.Convert(bytes, seltevanLevel);
                await File.WriteAllBytesAsync(outputPath, converted, ct);

                result.FileResults.Add(new PdfAFileResult
                {
                    Name = file.Name, SourcePath = file.FullPath, Status = "Converted",
                    DetectedLevel = level.ToString()
                });
                result.PassCount++;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.FilesFailed++;
                var desc = ExceptionFormatting.FormatShort(ex);
                result.FileResults.Add(new PdfAFileResult
                {
                    Name = file.Name, SourcePath = file.FullPath, Status = "Error",
                    Issues = { new PdfAIssue { Description = desc, Severity = "Error" } }
                });
                _messages.AddError($"{file.Name}: {desc}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new PdfAProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Any level other than the three listed falls back to PDF/A-2b.
    /// </summary>
    private static Seltevan.PdfEditor.PdfALevel MapLevel(PdfALevel level) => level switch
    {
        PdfALevel.PdfA1b => Seltevan.PdfEditor.PdfALevel.PdfA1b,
        PdfALevel.PdfA2b => Seltevan.PdfEditor.PdfALevel.PdfA2b,
        PdfALevel.PdfA3b => Seltevan.PdfEditor.PdfALevel.PdfA3b,
        _ => Seltevan.PdfEditor.PdfALevel.PdfA2b
    };

    private static async Task<byte[]> ReadFileBytesSharedAsync(string path, CancellationToken ct)
    {
        // FileShare.ReadWrite lets a file still open for writing by another process be read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The buffer is sized from the length at open time; if the file shrinks before the read
        // finishes, ReadExactlyAsync throws rather than returning a short buffer.
        var buffer = new byte[fs.Length];
        await fs.ReadExactlyAsync(buffer, ct);
        return buffer;
    }
}
