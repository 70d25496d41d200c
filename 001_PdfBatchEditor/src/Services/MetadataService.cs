using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Batch PDF metadata inspection and editing. Built over <see cref="Seltevan.PdfEditor"/>:
/// reads the full <see cref="PdfDocumentInfo"/> plus raw-object findings, writes the
/// Information dictionary via <see cref="PdfXmpMetadata.SetInfoAsync"/>, optionally
/// synchronizes the XMP packet, and scrubs metadata via
/// <see cref="PdfOptimizer"/> with <c>RemoveMetadata</c> enabled.
/// </summary>
public class MetadataService
{
    private readonly IMessageService _messages;

    public MetadataService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Read one <see cref="MetadataInspection"/> row per PDF. Per-file failures are captured
    /// on the row rather than aborting the whole scan.
    /// </summary>
    public async Task<List<MetadataInspection>> InspectAsync(
        List<PdfFileItem> files,
        CancellationToken ct)
    {
        var results = new List<MetadataInspection>();

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            var entry = new MetadataInspection { FileName = file.Name, FullPath = file.FullPath };

            try
            {
                // 1. Standard document info (title/author/dates) + AcroForm/signature flags.
                var info = await PdfInspector.InspectAsync(file.FullPath, ct);
                entry.Title = info.Title;
                entry.Author = info.Author;
                entry.Producer = info.Producer;
                entry.Creator = info.Creator;
                entry.CreationDate = info.CreationDate;
                entry.ModificationDate = info.ModificationDate;
                entry.HasAcroForm = info.HasFormFields;
                entry.HasDigitalSignature = info.HasDigitalSignatures;

                // 2. Raw metadata object: XMP packet + Info dictionary fields and keys.
                var meta = await PdfXmpMetadata.ExtractAsync(file.FullPath, ct);
                entry.XmpXml = meta.XmpXml;
                entry.HasInfoDict = meta.HasInfo;

                var raw = meta.Info;
                if (raw is not null)
                {
                    entry.Subject = raw.Subject;
                    entry.Keywords = raw.Keywords;

                    // Fill in from the raw dictionary where the inspector read left a gap.
                    entry.Title ??= raw.Title;
                    entry.Author ??= raw.Author;
                    entry.Producer ??= raw.Producer;
                    entry.Creator ??= raw.Creator;
                    entry.CreationDate ??= raw.CreationDate;
                    entry.ModificationDate ??= raw.ModificationDate;

                    if (raw.Custom is { Count: > 0 })
                        entry.Custom = new Dictionary<string, string>(raw.Custom);
                }

                // 3. Security / extensibility findings from the structure walk.
                var structure = await PdfInspector.DumpStructureAsync(file.FullPath, ct);
                entry.HasEmbeddedFiles = structure.HasEmbeddedFiles;
                // Flags only move from false to true, so a feature either source reports stays
                // set.
                if (structure.HasDigitalSignature)
                    entry.HasDigitalSignature = true;
                if (structure.HasAcroForm)
                    entry.HasAcroForm = true;

                entry.HasXmp = DetectXmp(file.FullPath);
                // GPS is only checked when XMP was found, so GPS text elsewhere in a file without
                // XMP is not flagged.
                entry.HasGps = entry.HasXmp && DetectGps(file.FullPath);
            }
            catch (Exception ex)
            {
                // The row is still added, with whatever fields were read before the failure.
                entry.LoadError = ExceptionFormatting.FormatShort(ex);
            }

            results.Add(entry);
        }

        return results;
    }

    /// <summary>Write the staged metadata edits onto the loaded PDFs.</summary>
    public async Task<MetadataResult> ApplyAsync(
        List<PdfFileItem> files,
        IReadOnlyList<MetadataInspection> edits,
        OutputMode outputMode,
        string outputSuffix,
        string folder,
        bool preserveSubfolders,
        bool syncXmp,
        bool applyWatermark,
        string watermarkText,
        IProgress<MetadataProgress> progress,
        CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new MetadataResult();

        // Edits are keyed by source path. Several rows can share one (multi-select edit),
        // so group defensively rather than indexing the dictionary directly.
        var byPath = edits
            .GroupBy(e => e.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // An empty root means each file falls back to its own SourceRoot when the output path is
        // resolved.
        string effectiveRoot = preserveSubfolders
            ? RenameService.ComputeCommonRoot(files)
            : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new MetadataProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Writing metadata to {file.Name} ({i + 1}/{files.Count})"
            });

            var fileResult = new MetadataFileResult { FileName = file.Name, SourcePath = file.FullPath };

            // A file absent from the edit rows is reported as skipped, not failed, and is added to
            // FileResults here because the finally block below leaves out skipped entries, so it
            // is counted once.
            if (!byPath.TryGetValue(file.FullPath, out var edit))
            {
                fileResult.Skipped = true;
                fileResult.Error = "No metadata row for this file — scan or import first.";
                result.FilesSkipped++;
                result.FileResults.Add(fileResult);
                continue;
            }

            string? temp = null;

            try
            {
                string root = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                string outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, outputSuffix, folder, preserveSubfolders, root);

                string? outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                    Directory.CreateDirectory(outDir);

                var info = BuildInfoDict(edit);

                // Write through a temp file and copy at the end, so a failure mid-way
                // does not corrupt a source that may be "Replace original".
                temp = Path.Combine(Path.GetTempPath(), $"pbe_md_{Guid.NewGuid():N}.pdf");

                bool wroteInfo = false;
                // Only files the scan saw with an Info dictionary try the Info write. The rest,
                // and files where the library rejects the missing dictionary, go on to the
                // XMP-only branch.
                if (edit.HasInfoDict)
                {
                    try
                    {
                        await PdfXmpMetadata.SetInfoAsync(file.FullPath, temp, info, ct);
                        wroteInfo = true;
                    }
                    catch (InvalidOperationException ex) when (IsMissingInfoDictionary(ex))
                    {
                        // Fall through to the XMP-only path below.
                    }
                }

                // Without an Info write, XMP sync is the only way left to store the edit, so with
                // sync off the file fails instead of being copied unchanged.
                if (!wroteInfo)
                {
                    if (!syncXmp)
                    {
                        throw new InvalidOperationException(
                            "This PDF has no /Info dictionary, which cannot be created. " +
                            "Turn on \"Also write XMP\" to store the metadata as XMP instead.");
                    }

                    // Nothing to write to the Information dictionary; the XMP sync step
                    // below becomes the one change applied to this file.
                    File.Copy(file.FullPath, temp, overwrite: true);
                    fileResult.InfoSkipped = true;
                    result.FilesXmpOnly++;
                }

                if (syncXmp)
                {
                    // Bring the XMP packet in line with the Info edit. Runs on `temp`
                    // so the whole edit lands in a single copy at the end.
                    string xmpTemp = Path.Combine(Path.GetTempPath(), $"pbe_xmp_{Guid.NewGuid():N}.pdf");
                    // On success the Info-stage temp is deleted and temp moves to the XMP output,
                    // so the finally block cleans up only the newest intermediate file.
                    try
                    {
                        string xmp = XmpMetadataWriter.Build(edit.XmpXml, info);
                        await PdfXmpMetadata.SetXmpAsync(temp, xmpTemp, xmp, ct);
                        File.Delete(temp);
                        temp = xmpTemp;
                    }
                    catch
                    {
                        // Removes the half-written XMP output. The rethrow then lets the outer
                        // handler record the failure, and the finally block deletes the Info-stage
                        // temp.
                        if (File.Exists(xmpTemp))
                            File.Delete(xmpTemp);
                        throw;
                    }
                }

                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkAsync(temp, watermarkText);

                // The destination is touched only after every stage succeeded. With "Replace
                // original" this is the one write onto the source.
                File.Copy(temp, outputPath, overwrite: true);

                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                // The count covers the eight standard fields that are non-blank after trimming.
                // Custom entries are not counted, so a file with only custom edits reports zero.
                fileResult.FieldsWritten = CountFieldsWritten(info);
                result.TotalFieldsWritten += fileResult.FieldsWritten;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                string message = ExceptionFormatting.FormatShort(ex);
                fileResult.Success = false;
                fileResult.Error = message;
                result.FileErrors.Add((file.Name, message));
                _messages.AddError($"{file.Name}: {message}");
            }
            finally
            {
                if (temp is not null && File.Exists(temp))
                {
                    try { File.Delete(temp); } catch { /* best-effort temp cleanup */ }
                }

                // Skipped files were already recorded before the try, so adding them again here
                // would list them twice.
                if (!fileResult.Skipped)
                    result.FileResults.Add(fileResult);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new MetadataProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>
    /// Build the Information dictionary from an edit row. Text fields are trimmed and
    /// blank ones normalized to null; custom entries are copied only when present.
    /// </summary>
    private static PdfInfoDict BuildInfoDict(MetadataInspection edit)
    {
        var info = new PdfInfoDict
        {
            Title = TrimToNull(edit.Title),
            Author = TrimToNull(edit.Author),
            Subject = TrimToNull(edit.Subject),
            Keywords = TrimToNull(edit.Keywords),
            Creator = TrimToNull(edit.Creator),
            Producer = TrimToNull(edit.Producer),
            CreationDate = edit.CreationDate,
            ModificationDate = edit.ModificationDate
        };

        if (edit.Custom.Count > 0)
            info.Custom = new Dictionary<string, string>(edit.Custom);

        return info;
    }

    /// <summary>
    /// True when <paramref name="ex"/> is the library's "no /Info dictionary" rejection
    /// rather than a generic write failure. The library provides no typed exception, so
    /// this inspects the message text.
    /// </summary>
    private static bool IsMissingInfoDictionary(InvalidOperationException ex) =>
        ex.Message.Contains("/Info", StringComparison.Ordinal);

    private static int CountFieldsWritten(PdfInfoDict info)
    {
        int count = 0;
        if (!string.IsNullOrWhiteSpace(info.Title)) count++;
        if (!string.IsNullOrWhiteSpace(info.Author)) count++;
        if (!string.IsNullOrWhiteSpace(info.Subject)) count++;
        if (!string.IsNullOrWhiteSpace(info.Keywords)) count++;
        if (!string.IsNullOrWhiteSpace(info.Creator)) count++;
        if (!string.IsNullOrWhiteSpace(info.Producer)) count++;
        if (info.CreationDate is not null) count++;
        if (info.ModificationDate is not null) count++;
        return count;
    }

    /// <summary>
    /// Strip document metadata via <see cref="PdfOptimizer"/>'s <c>RemoveMetadata</c>
    /// option, with stream compression, duplicate removal and image downsampling turned
    /// off so other structure is left as it is. The fields whose strip option is off are
    /// then written back from the source.
    /// </summary>
    public async Task<MetadataResult> ScrubAsync(
        List<PdfFileItem> files,
        OutputMode outputMode,
        string outputSuffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<MetadataProgress> progress,
        CancellationToken ct,
        bool stripAuthor = true,
        bool stripTitleSubjectKeywords = true,
        bool stripCreatorProducer = true,
        bool stripDates = true,
        bool stripXmp = true)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new MetadataResult();

        // Pre-flight: fail up front with one message when an output folder is not writable.
        var (ok, failedFolder, error) = WriteAccessProbe.ProbeOutputDirs(
            files, outputMode, outputSuffix, folder, preserveSubfolders, _messages, "Metadata scrub");
        if (!ok)
        {
            // When the probe fails nothing is written, and every file is counted as failed under
            // one folder-level error.
            result.FilesFailed = files.Count;
            result.FileErrors.Add((failedFolder, error));
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            return result;
        }

        string effectiveRoot = preserveSubfolders
            ? RenameService.ComputeCommonRoot(files)
            : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new MetadataProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Scrubbing {file.Name} ({i + 1}/{files.Count})"
            });

            var fileResult = new MetadataFileResult { FileName = file.Name, SourcePath = file.FullPath };

            try
            {
                string root = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                string outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, outputSuffix, folder, preserveSubfolders, root);

                string? outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                    Directory.CreateDirectory(outDir);

                // Counted and read from the source before optimizing, since the output may be the
                // source itself once "Replace original" is on.
                int fieldsRemoved = CountFieldsToRemove(file.FullPath, stripAuthor, stripTitleSubjectKeywords, stripCreatorProducer, stripDates);
                var kept = stripAuthor && stripTitleSubjectKeywords && stripCreatorProducer && stripDates && stripXmp
                    ? null
                    : await PdfXmpMetadata.ExtractAsync(file.FullPath, ct);

                // Metadata removal only; no other structural pass is stacked on top.
                var removeOptions = new PdfOptimizeOptions
                {
                    RemoveMetadata = true,
                    CompressStreams = false,
                    RemoveDuplicateObjects = false,
                    DownsampleImages = false
                };
                // Scrub writes to a temp file that is then copied over outputPath, so with "Replace
                // original" the library never reads and writes the same path. Any later watermark
                // failure leaves the scrubbed file in place but marks the file failed.
                await WatermarkService.ViaTempAsync(outputPath, temp => PdfOptimizer.OptimizeAsync(file.FullPath, temp, removeOptions, ct));

                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkAsync(outputPath, watermarkText);

                if (kept is not null)
                {
                    // The fields whose option is off go back from the source.
                    await WatermarkService.ViaTempAsync(outputPath, temp => PdfXmpMetadata.SetInfoAsync(outputPath, temp, new PdfInfoDict
                    {
                        Author = stripAuthor ? null : kept.Info?.Author,
                        Title = stripTitleSubjectKeywords ? null : kept.Info?.Title,
                        Subject = stripTitleSubjectKeywords ? null : kept.Info?.Subject,
                        Keywords = stripTitleSubjectKeywords ? null : kept.Info?.Keywords,
                        Creator = stripCreatorProducer ? null : kept.Info?.Creator,
                        Producer = stripCreatorProducer ? null : kept.Info?.Producer,
                        CreationDate = stripDates ? null : kept.Info?.CreationDate,
                        ModificationDate = stripDates ? null : kept.Info?.ModificationDate
                    }, ct));
                    if (!stripXmp && kept.XmpXml is not null)
                        await WatermarkService.ViaTempAsync(outputPath, temp => PdfXmpMetadata.SetXmpAsync(outputPath, temp, kept.XmpXml, ct));
                }

                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                fileResult.FieldsRemoved = fieldsRemoved;
                result.TotalFieldsRemoved += fieldsRemoved;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                string message = ExceptionFormatting.FormatShort(ex);
                fileResult.Success = false;
                fileResult.Error = message;
                result.FileErrors.Add((file.Name, message));
                _messages.AddError($"{file.Name}: {message}");
            }
            finally
            {
                // Scrub has no skip case, so every file, including failures, gets exactly one
                // result row.
                result.FileResults.Add(fileResult);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new MetadataProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>How many of the six inspected document-info fields will be dropped.</summary>
    private static int CountFieldsToRemove(string path, bool stripAuthor, bool stripTitle, bool stripCreatorProducer, bool stripDates)
    {
        try
        {
            var info = PdfInspector.Inspect(path);
            int count = 0;
            if (stripTitle && !string.IsNullOrWhiteSpace(info.Title)) count++;
            if (stripAuthor && !string.IsNullOrWhiteSpace(info.Author)) count++;
            if (stripCreatorProducer && !string.IsNullOrWhiteSpace(info.Producer)) count++;
            if (stripCreatorProducer && !string.IsNullOrWhiteSpace(info.Creator)) count++;
            if (stripDates && info.CreationDate is not null) count++;
            if (stripDates && info.ModificationDate is not null) count++;
            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// True when the raw bytes hold an embedded XMP packet: a /Metadata reference plus
    /// the packet's xmpmeta wrapper.
    /// </summary>
    private static bool DetectXmp(string path)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // ASCII decoding turns non-ASCII bytes into '?', which leaves the ASCII marker strings
            // intact for the searches below.
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            // Both markers must appear. A bare /Metadata key with no packet body does not count as
            // XMP.
            return text.Contains("/Metadata", StringComparison.Ordinal) &&
                   text.Contains("x:xmpmeta", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the file bytes mention EXIF GPS properties (GPSLatitude/GPSLongitude or
    /// an exif:GPS name). Only consulted when <see cref="DetectXmp"/> is also true.
    /// </summary>
    private static bool DetectGps(string path)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            return text.Contains("GPSLatitude", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("GPSLongitude", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("exif:GPS", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Apply the trial watermark to a written file, in place.</summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = TrialWatermark.Options();
        string temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            // The watermark output goes to a temp file first, so the library never reads and
            // writes the same path.
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>Trim a text value, normalizing blank to null.</summary>
    internal static string? TrimToNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
