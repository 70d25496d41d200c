/*
 * Runs a batch of PDF files through an ordered list of editing steps, then optionally merges or
 * imposes the results into single output documents. Settings that depend only on the batch
 * (replacement image bytes, redaction rules, optimize options, the Bates counter) are prepared
 * once, before the file loop. Each file's steps are chained through temp files: a step reads the
 * current input, writes a fresh temp file, and the previous temp is deleted once it succeeds. Each
 * file's final output path goes into a map that the merge and imposition stages read, so they use
 * edited copies where they exist. A failure on one file is logged and the batch goes on, while
 * cancellation stops the whole run.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Holds no per-run state. Everything a run needs is local to ExecuteAsync, so one instance can
/// serve repeated runs, as long as the injected services allow it.
/// </summary>
public class PipelineService
{
    /// <summary>
    /// Errors and warnings are reported here rather than thrown, so a failing file or stage does
    /// not stop the others.
    /// </summary>
    private readonly IMessageService _messages;
    private readonly FindReplaceService _findReplaceService;
    private readonly MergeService _mergeService;
    private readonly RedactService _redactService;
    private readonly ImpositionService _impositionService;

    public PipelineService(
        IMessageService messages,
        FindReplaceService findReplaceService,
        MergeService mergeService,
        RedactService redactService,
        ImpositionService impositionService)
    {
        _messages = messages;
        _findReplaceService = findReplaceService;
        _mergeService = mergeService;
        _redactService = redactService;
        _impositionService = impositionService;
    }

    /// <summary>
    /// Returns a summary of the run. Files that fail appear in FileResults with Success false and
    /// an error text. OperationCanceledException is rethrown from every stage, so a cancelled run
    /// produces no result at all. Merge and Imposition are pulled out of the per-file order and
    /// always run after all files, merge first, whatever their position in stepOrder.
    /// </summary>
    public async Task<PipelineResult> ExecuteAsync(
        List<PdfFileItem> files,
        IReadOnlyList<PipelineStepType> stepOrder,
        IReadOnlyList<FindReplacePair> textPairs,
        IReadOnlyList<ImageFindItem> imageReplacements,
        PipelineRedactConfig redactConfig,
        PipelineOptimizeConfig optimizeConfig,
        PipelinePdfAConfig pdfAConfig,
        PipelineSignConfig signConfig,
        PipelineSecurityConfig securityConfig,
        PipelineRenameConfig renameConfig,
        PipelineBatesConfig batesConfig,
        PipelineMetadataConfig metadataConfig,
        PipelineWatermarkConfig watermarkConfig,
        PipelineMergeConfig mergeConfig,
        PipelineImpositionConfig impositionConfig,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<PipelineProgress> progress,
        CancellationToken ct,
        QrCodeSettings qrSettings = null)
    {
        var sw = Stopwatch.StartNew();
        var result = new PipelineResult();

        // Every other step type, including Rename, stays in the per-file list. Rename is skipped
        // inside the step loop and handled after it.
        var perFileSteps = stepOrder.Where(s => s != PipelineStepType.Merge && s != PipelineStepType.Imposition).ToList();
        // A Merge or Imposition entry without its config is ignored rather than treated as an
        // error.
        var hasMerge = stepOrder.Contains(PipelineStepType.Merge) && mergeConfig != null;
        var hasImposition = stepOrder.Contains(PipelineStepType.Imposition) && impositionConfig != null;
        var hasPerFileSteps = perFileSteps.Count > 0;

        // Maps each source path to where its processed copy was written. Keys ignore case, so
        // merge entries whose paths differ from the file list only in letter case still find the
        // processed copy.
        var outputPathMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Both plans are keyed by source file path. The raster plan carries image indices per
        // file, and the vector plan carries a graphic signature. ImageReplace later looks up the
        // current file in both.
        var imageFilePlan = new Dictionary<string, List<(byte[] bytes, int[] indices, Seltevan.PdfEditor.ImageScaleMode fitMode)>>();
        var vectorFilePlan = new Dictionary<string, List<FindReplaceService.VectorReplacementPlanItem>>();
        // The plans are built only when ImageReplace is one of the steps and at least one
        // replacement is defined. Otherwise both dictionaries stay empty, and the ImageReplace
        // step does nothing for every file.
        if (perFileSteps.Contains(PipelineStepType.ImageReplace) && imageReplacements.Count > 0)
        {
            // Each replacement image is read from disk once, keyed by item Id, and shared by every
            // file that uses it. A read failure is logged and leaves that Id out, so the item is
            // skipped below instead of failing the run.
            var replacementData = new Dictionary<int, byte[]>();
            foreach (var item in imageReplacements)
            {
                if (!string.IsNullOrEmpty(item.ReplacementImagePath))
                {
                    try
                    {
                        replacementData[item.Id] = await File.ReadAllBytesAsync(item.ReplacementImagePath, ct);
                    }
                    catch (Exception ex)
                    {
                        _messages.AddError($"Failed to read replacement for {item.Label}: {ex.Message}");
                    }
                }
            }

            // Items without loaded bytes (no path, or a failed read) are skipped here, so they
            // never reach a file's plan.
            foreach (var item in imageReplacements)
            {
                if (!replacementData.ContainsKey(item.Id)) continue;
                var fitMode = MapFitMode(item.FitMode);

                // Vector items get an entry for every file listed in FileGraphicPages. Only the
                // dictionary keys are used, so the page lists play no part in the plan.
                if (item.IsVector)
                {
                    foreach (var filePath in item.FileGraphicPages.Keys)
                    {
                        if (!vectorFilePlan.ContainsKey(filePath))
                            vectorFilePlan[filePath] = new List<FindReplaceService.VectorReplacementPlanItem>();
                        vectorFilePlan[filePath].Add(new FindReplaceService.VectorReplacementPlanItem(
                            replacementData[item.Id], item.GraphicSignature, fitMode));
                    }
                }
                else
                {
                    // Raster items add one entry per file, holding that file's image indices. Two
                    // items that target the same file both append to that file's list.
                    foreach (var (filePath, indices) in item.FileImageIndices)
                    {
                        if (!imageFilePlan.ContainsKey(filePath))
                            imageFilePlan[filePath] = new List<(byte[] bytes, int[] indices, Seltevan.PdfEditor.ImageScaleMode fitMode)>();
                        imageFilePlan[filePath].Add((replacementData[item.Id], indices, fitMode));
                    }
                }
            }
        }

        List<PdfRedaction> redactions = null;
        if (perFileSteps.Contains(PipelineStepType.Redact) && redactConfig != null)
        {
            // Every pattern is treated as a regex. With the ReplaceText style, matches are
            // replaced by ReplacementText; with any other style, the replacement is an empty
            // string.
            redactions = redactConfig.Patterns.Select(p =>
            {
                var r = new PdfRedaction { Text = p.Pattern, IsRegex = true };
                r.ReplaceWith = redactConfig.RedactStyle == RedactStyle.ReplaceText ? redactConfig.ReplacementText : string.Empty;
                return r;
            }).ToList();
        }

        Seltevan.PdfEditor.PdfOptimizeOptions optimizeOptions = null;
        if (perFileSteps.Contains(PipelineStepType.Optimize) && optimizeConfig != null)
        {
            // Fixed presets: Web caps images at 72 DPI and strips metadata, Print keeps 300 DPI
            // with no downsampling or compression, and any other profile falls back to Balanced at
            // 150 DPI. Custom takes its values from the config. For example, ImageDpi 0 gives
            // DownsampleImages false, so images are left at their resolution.
            optimizeOptions = optimizeConfig.Profile switch
            {
                OptimizeProfile.Web => new Seltevan.PdfEditor.PdfOptimizeOptions { MaxImageDpi = 72, DownsampleImages = true, CompressStreams = true, RemoveMetadata = true, RemoveDuplicateObjects = true },
                OptimizeProfile.Print => new Seltevan.PdfEditor.PdfOptimizeOptions { MaxImageDpi = 300, DownsampleImages = false, CompressStreams = false, RemoveMetadata = false },
                OptimizeProfile.Custom => new Seltevan.PdfEditor.PdfOptimizeOptions { MaxImageDpi = optimizeConfig.ImageDpi, DownsampleImages = optimizeConfig.ImageDpi > 0, CompressStreams = optimizeConfig.CompressStreams, RemoveMetadata = optimizeConfig.RemoveMetadata, JpegQuality = optimizeConfig.JpegQuality },
                _ /* Balanced */ => new Seltevan.PdfEditor.PdfOptimizeOptions { MaxImageDpi = 150, DownsampleImages = true, CompressStreams = true, RemoveMetadata = false, RemoveDuplicateObjects = true },
            };
        }

        // The Bates counter runs across the whole batch. A StartNumber of 0 or below is raised to
        // 1. If the first file is stamped 1–10, the Bates step sets the next file to start at 11.
        int nextBatesNumber = batesConfig != null ? Math.Max(1, batesConfig.StartNumber) : 1;

        // When subfolders are preserved, one shared root is computed from all files. If it comes
        // back empty, each file's own SourceRoot is used instead.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        // With only Merge or Imposition selected, this loop is skipped and outputPathMap stays
        // empty, so those stages read the original files.
        if (hasPerFileSteps)
        {
            for (int i = 0; i < files.Count; i++)
            {
                // Cancellation is checked once per file here. Inside the steps it depends on the
                // token passed to each async call.
                ct.ThrowIfCancellationRequested();
                var file = files[i];

                progress.Report(new PipelineProgress
                {
                    CurrentFileIndex = i,
                    TotalFiles = files.Count,
                    CurrentFileName = file.Name,
                    StatusMessage = $"Processing {file.Name} ({i + 1}/{files.Count})"
                });

                var fileResult = new PipelineFileResult
                {
                    SourcePath = file.FullPath,
                    FileName = file.Name
                };
                // Holds the newest temp file of this file's chain. The finally block deletes it if
                // the file fails part-way. It only ever points at temp files, never at the source
                // file.
                string previousTemp = null;

                try
                {
                    // The output path is fixed before any step runs. Rename may change only its
                    // file name later, and the directory is created again after that.
                    var effectiveFileRoot = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                    var outputPath = FindReplaceService.ResolveOutputPath(
                        file.FullPath, outputMode, suffix, folder,
                        preserveSubfolders, effectiveFileRoot);

                    var outputDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                        Directory.CreateDirectory(outputDir);

                    // Starts as the source file itself. It becomes a temp path only once a step
                    // actually writes output, which is how the copy stage below tells whether
                    // anything changed.
                    string currentInput = file.FullPath;

                    var stepIndex = 0;
                    // True from the start when no batch watermark is wanted. Otherwise it stays
                    // false until the text is stamped before a sealing step, or at the very end.
                    var stamped = !(applyWatermark && !string.IsNullOrEmpty(watermarkText));
                    foreach (var step in perFileSteps)
                    {
                        // The batch-wide text watermark goes on right before the first step that seals
                        // the file (encrypting or signing), so no later step removes it and the sealed
                        // output keeps it.
                        if (!stamped && (step == PipelineStepType.Sign && signConfig != null
                            || step == PipelineStepType.Security && securityConfig?.Mode == SecurityMode.Encrypt))
                        {
                            var stampedTemp = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                            await Seltevan.PdfEditor.PdfWatermark.AddTextAsync(currentInput, stampedTemp, watermarkText, TrialWatermark.Options(), ct);
                            if (previousTemp != null && File.Exists(previousTemp))
                                File.Delete(previousTemp);
                            previousTemp = currentInput = stampedTemp;
                            stamped = true;
                        }

                        progress.Report(new PipelineProgress
                        {
                            CurrentFileIndex = i,
                            TotalFiles = files.Count,
                            CurrentStepIndex = stepIndex,
                            TotalSteps = perFileSteps.Count,
                            CurrentFileName = file.Name,
                            StatusMessage = $"{file.Name}: {GetStepLabel(step)} ({stepIndex + 1}/{perFileSteps.Count})"
                        });

                        // Stays null when a step is skipped for lack of configuration or work. The
                        // file then passes through unchanged, and the step is not counted.
                        string tempOutput = null;

                        switch (step)
                        {
                            case PipelineStepType.FindReplace:
                                // An empty pair list skips the step. Page-level progress from the
                                // find/replace service is forwarded with this file's and step's
                                // indices.
                                if (textPairs.Count > 0)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var pp = new Progress<FindReplaceProgress>(p =>
                                    {
                                        progress.Report(new PipelineProgress
                                        {
                                            CurrentFileIndex = i, TotalFiles = files.Count,
                                            CurrentStepIndex = stepIndex, TotalSteps = perFileSteps.Count,
                                            CurrentFileName = file.Name, PageNumber = p.PageNumber,
                                            PageCount = p.PageCount, StatusMessage = p.StatusMessage
                                        });
                                    });
                                    await _findReplaceService.ExecuteTextOnFileAsync(
                                        currentInput, tempOutput, textPairs, ct, pp);
                                }
                                break;

                            case PipelineStepType.ImageReplace:
                                // Runs only if this exact source path appears in either plan. A
                                // missing raster list is replaced with an empty one, while a
                                // missing vector list is passed on as null.
                                if (imageFilePlan.ContainsKey(file.FullPath) || vectorFilePlan.ContainsKey(file.FullPath))
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    imageFilePlan.TryGetValue(file.FullPath, out var imgPlanList);
                                    vectorFilePlan.TryGetValue(file.FullPath, out var vecPlanList);
                                    await _findReplaceService.ExecuteImageOnFileAsync(
                                        currentInput, tempOutput,
                                        imgPlanList ?? new List<(byte[] bytes, int[] indices, Seltevan.PdfEditor.ImageScaleMode fitMode)>(), ct,
                                        vecPlanList);
                                }
                                break;

                            case PipelineStepType.Redact:
                                if (redactions != null && redactions.Count > 0)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    // Redact, Optimize, PdfA, Security and Sign work on whole byte
                                    // arrays, so the current input is fully read into memory and
                                    // the result is written to the temp file.
                                    var srcBytes = await File.ReadAllBytesAsync(currentInput, ct);
                                    var redacted = PdfRedactor.Redact(srcBytes, redactions);
                                    await File.WriteAllBytesAsync(tempOutput, redacted, ct);
                                }
                                break;

                            case PipelineStepType.Optimize:
                                if (optimizeOptions != null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var srcBytes = await File.ReadAllBytesAsync(currentInput, ct);
                                    var optResult = PdfOptimizer.Optimize(srcBytes, optimizeOptions);
                                    await File.WriteAllBytesAsync(tempOutput, optResult, ct);
                                }
                                break;

                            case PipelineStepType.PdfA:
                                if (pdfAConfig != null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var srcBytes = await File.ReadAllBytesAsync(currentInput, ct);
                                    // Unknown levels fall back to PDF/A-2b, the same as choosing
                                    // PdfA2b explicitly.
                                    var pdfALevel = pdfAConfig.Level switch
                                    {
                                        PdfBatchEditor.Models.PdfALevel.PdfA1b => Seltevan.PdfEditor.PdfALevel.PdfA1b,
                                        PdfBatchEditor.Models.PdfALevel.PdfA2b => Seltevan.PdfEditor.PdfALevel.PdfA2b,
                                        PdfBatchEditor.Models.PdfALevel.PdfA3b => Seltevan.PdfEditor.PdfALevel.PdfA3b,
                                        _ => Seltevan.PdfEditor.PdfALevel.PdfA2b,
                                    };
                                    var conv = PdfAConverter.Convert(srcBytes, pdfALevel);
                                    await File.WriteAllBytesAsync(tempOutput, conv, ct);
                                }
                                break;

                            case PipelineStepType.Security:
                                if (securityConfig != null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var srcBytes = await File.ReadAllBytesAsync(currentInput, ct);

                                    // Encrypt and decrypt share this step, and the config's Mode
                                    // chooses between them. Only Encrypt mode counts as a sealing
                                    // step for the batch watermark above.
                                    if (securityConfig.Mode == SecurityMode.Encrypt)
                                    {
                                        var encOpts = new PdfEncryptOptions
                                        {
                                            UserPassword = securityConfig.UserPassword,
                                            OwnerPassword = securityConfig.OwnerPassword,
                                            Permissions = SecurityService.MapPermissions(securityConfig.Permissions)
                                        };
                                        var enc = Seltevan.PdfEditor.PdfSecurity.Encrypt(srcBytes, encOpts);
                                        await File.WriteAllBytesAsync(tempOutput, enc, ct);
                                    }
                                    else
                                    {
                                        var dec = Seltevan.PdfEditor.PdfSecurity.Decrypt(srcBytes, securityConfig.DecryptPassword);
                                        await File.WriteAllBytesAsync(tempOutput, dec, ct);
                                    }
                                }
                                break;
                            case PipelineStepType.Bates:
                                if (batesConfig != null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    // StartNumber comes from the running batch counter, not the
                                    // config, so numbering continues across files in processing
                                    // order. A blank confidentiality label becomes null.
                                    var opts = new Seltevan.PdfEditor.BatesStampOptions
                                    {
                                        Prefix = batesConfig.Prefix ?? string.Empty,
                                        Suffix = batesConfig.Suffix ?? string.Empty,
                                        StartNumber = nextBatesNumber,
                                        Digits = batesConfig.Digits,
                                        Position = BatesService.MapPosition(batesConfig.Position),
                                        FontSize = batesConfig.FontSize,
                                        MarginInches = (float)batesConfig.MarginInches,
                                        ConfidentialityLabel = string.IsNullOrWhiteSpace(batesConfig.ConfidentialityLabel) ? null : batesConfig.ConfidentialityLabel,
                                        SkipFirstPage = batesConfig.SkipFirstPage,
                                        CounterAdvancesOnSkippedPages = batesConfig.CounterAdvancesOnSkippedPages,
                                        AllowSignedInput = batesConfig.AllowSignedInput,
                                        QrCode = batesConfig.AddQrCode ? BatesService.PairedQrCode() : null
                                    };
                                    var bt = await Seltevan.PdfEditor.PdfBatesStamp.ApplyBatesStampAsync(currentInput, tempOutput, opts, ct);
                                    // The next file starts right after the last number this file
                                    // used. A file that fails before this line leaves the counter
                                    // unchanged.
                                    nextBatesNumber = bt.LastNumber + 1;
                                }
                                break;
                            case PipelineStepType.Metadata:
                                if (metadataConfig != null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    // The fields of metadataConfig are not read. The step runs the
                                    // optimizer with only metadata removal turned on, and the
                                    // other passes are turned off.
                                    var opts = new Seltevan.PdfEditor.PdfOptimizeOptions
                                    {
                                        RemoveMetadata = true,
                                        CompressStreams = false,
                                        RemoveDuplicateObjects = false,
                                        DownsampleImages = false
                                    };
                                    await Seltevan.PdfEditor.PdfOptimizer.OptimizeAsync(currentInput, tempOutput, opts, ct);
                                }
                                break;

                            case PipelineStepType.Watermark:
                                if (watermarkConfig != null && !string.IsNullOrWhiteSpace(watermarkConfig.Text))
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var opts = new Seltevan.PdfEditor.PdfWatermarkOptions
                                    {
                                        Position = MapWatermarkPlacement(watermarkConfig.Placement),
                                        FontSize = watermarkConfig.FontSize,
                                        Opacity = Math.Clamp(watermarkConfig.Opacity, 0d, 1d),
                                        TextColor = ParseHexColor(watermarkConfig.ColorHex),
                                        PageRange = ParsePageRange(watermarkConfig.PageRange),
                                    };
                                    await Seltevan.PdfEditor.PdfWatermark.AddTextAsync(currentInput, tempOutput, watermarkConfig.Text, opts, ct);
                                }
                                break;

                            case PipelineStepType.QrCodes:
                                if (qrSettings != null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    // The options are built from the source file name, not from
                                    // the temp path that is being stamped.
                                    var opts = qrSettings.ToOptions(Path.GetFileName(file.FullPath));
                                    opts.AllowSignedInput = true;
                                    await Seltevan.PdfEditor.PdfQrStamp.ApplyQrStampAsync(currentInput, tempOutput, opts, ct);
                                }
                                break;

                            case PipelineStepType.Sign:
                                if (signConfig != null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var srcBytes = await File.ReadAllBytesAsync(currentInput, ct);
                                    // The certificate is loaded from its PKCS#12 file again for
                                    // each file and disposed by the using declaration. A wrong
                                    // path or password throws, which fails this file only.
                                    using var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader
                                        .LoadPkcs12FromFile(signConfig.CertificatePath, signConfig.CertificatePassword);
                                    var signOpts = new Seltevan.PdfEditor.PdfSignOptions
                                    {
                                        Certificate = cert,
                                        Reason = signConfig.Reason,
                                        Location = signConfig.Location,
                                        Visible = signConfig.SignatureType == SignatureType.Visible
                                    };
                                    var signed = Seltevan.PdfEditor.PdfSigner.Sign(srcBytes, signOpts);
                                    await File.WriteAllBytesAsync(tempOutput, signed, ct);
                                }
                                break;
                        }

                        // Advances the chain: the previous temp is deleted only after the new one
                        // exists, so the current input is never removed before it has been read.
                        if (tempOutput != null)
                        {
                            if (previousTemp != null && File.Exists(previousTemp))
                                File.Delete(previousTemp);
                            previousTemp = tempOutput;
                            currentInput = tempOutput;
                            result.StepsExecuted++;
                            fileResult.StepsCompleted++;
                        }

                        stepIndex++;
                    }

                    // Rename only changes the name of the output path; it does no PDF work. It
                    // adds to StepsExecuted when the name actually changes, but not to the file's
                    // StepsCompleted.
                    if (perFileSteps.Contains(PipelineStepType.Rename) && renameConfig != null &&
                        renameConfig.Patterns is { Count: > 0 })
                    {
                        var originalName = Path.GetFileName(outputPath);
                        var newName = RenameService.ApplyPatterns(originalName, renameConfig.Patterns);
                        if (newName != originalName)
                        {
                            var dir = Path.GetDirectoryName(outputPath) ?? ".";
                            outputPath = Path.Combine(dir, newName);
                            result.StepsExecuted++;
                        }
                    }

                    // Created again here because a rename pattern may produce a name that includes
                    // a subfolder.
                    var finalOutputDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(finalOutputDir) && !Directory.Exists(finalOutputDir))
                        Directory.CreateDirectory(finalOutputDir);

                    // If any step wrote output, the last temp is copied over the output path and
                    // then deleted. If nothing changed and the output path is different, the
                    // source is copied as-is. If nothing changed and the paths are equal, the file
                    // is left untouched.
                    if (currentInput != file.FullPath)
                    {
                        File.Copy(currentInput, outputPath, true);
                        if (File.Exists(currentInput))
                            File.Delete(currentInput);
                    }
                    else if (file.FullPath != outputPath)
                    {
                        File.Copy(file.FullPath, outputPath, true);
                    }

                    // In Overwrite mode with a Rename step (rename in place) the original file is
                    // deleted once the renamed copy has been written. A failed delete only raises a
                    // warning; the file still counts as processed.
                    if (outputMode == OutputMode.Overwrite && !string.Equals(outputPath, file.FullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(file.FullPath))
                        {
                            try { File.Delete(file.FullPath); }
                            catch (Exception ex) { _messages.AddWarning($"Could not remove original {file.Name}: {ex.Message}"); }
                        }
                    }

                    // Without a sealing step the batch-wide text watermark is applied last, after
                    // rename, and rewrites the final output file in place.
                    if (!stamped)
                    {
                        await ApplyWatermarkAsync(outputPath, watermarkText);
                    }

                    // Only files that got this far are added to the map. Failed files fall back to
                    // their original paths in merge and imposition.
                    outputPathMap[file.FullPath] = outputPath;
                    result.FilesProcessed++;
                    fileResult.OutputPath = outputPath;
                    fileResult.Success = true;
                    // The final temp file was already moved to the output, so nothing is left to
                    // clean up. If an exception skips this line, the finally block deletes the
                    // latest temp file.
                    previousTemp = null;
                }
                catch (OperationCanceledException)
                {
                    // Rethrowing still runs the finally block, so the temp file is removed and the
                    // file's result is recorded before cancellation leaves the method.
                    throw;
                }
                catch (Exception ex)
                {
                    // The error is logged and stored in the file result, and the loop moves on to
                    // the next file.
                    result.FilesFailed++;
                    var shortError = ExceptionFormatting.FormatShort(ex);
                    _messages.AddError($"Pipeline {file.Name}: {shortError}");
                    fileResult.Success = false;
                    fileResult.Error = shortError;
                }
                finally
                {
                    // The file result is added on success, on failure and on cancellation alike,
                    // so FileResults has one entry for every file that was attempted.
                    if (previousTemp != null && File.Exists(previousTemp))
                        File.Delete(previousTemp);
                    result.FileResults.Add(fileResult);
                }
            }
        }

        // Runs after all per-file work, even when some files failed. Merge failures are logged and
        // leave MergeSuccess false rather than throwing.
        if (hasMerge)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(new PipelineProgress
            {
                CurrentFileIndex = files.Count,
                TotalFiles = files.Count,
                StatusMessage = "Merging files..."
            });

            try
            {
                var mergeFiles = new List<MergeFileItem>();
                // Only enabled entries from the merge config are used, in the config's order. Each
                // path is swapped for its processed copy when one was written.
                foreach (var mf in mergeConfig.Files)
                {
                    if (!mf.IsEnabled) continue;
                    var sourcePath = outputPathMap.TryGetValue(mf.FullPath, out var processed)
                        ? processed
                        : mf.FullPath;
                    mergeFiles.Add(new MergeFileItem
                    {
                        Id = mf.Id,
                        Name = mf.Name,
                        FullPath = sourcePath,
                        Pages = mf.Pages,
                        PageRange = mf.PageRange,
                        IsEnabled = true
                    });
                }

                var mergeProgress = new Progress<MergeProgress>(p =>
                {
                    progress.Report(new PipelineProgress
                    {
                        CurrentFileIndex = files.Count,
                        TotalFiles = files.Count,
                        StatusMessage = $"Merge: {p.StatusMessage}"
                    });
                });

                // The batch watermark settings are passed straight to the merge service. The
                // per-file stamping above does not cover merged output.
                var mergeResult = await _mergeService.ExecuteAsync(
                    mergeFiles,
                    mergeConfig.OutputPath,
                    mergeConfig.AddBookmarks,
                    applyWatermark,
                    watermarkText,
                    mergeProgress,
                    ct);

                if (mergeResult.Success)
                {
                    result.MergeSuccess = true;
                    result.StepsExecuted++;
                }
                else
                {
                    _messages.AddError($"Pipeline merge failed: {mergeResult.Error}");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _messages.AddError($"Pipeline merge: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        // Uses every file in the batch list, not the merge selection. Files that failed or were
        // not processed are imposed from their original paths.
        if (hasImposition)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(new PipelineProgress
            {
                CurrentFileIndex = files.Count,
                TotalFiles = files.Count,
                StatusMessage = "Imposing pages..."
            });

            try
            {
                var impositionFiles = files.Select(f => new PdfFileItem
                {
                    Name = f.Name,
                    FullPath = outputPathMap.TryGetValue(f.FullPath, out var processed) ? processed : f.FullPath,
                    Pages = f.Pages
                }).ToList();

                var impositionProgress = new Progress<ImpositionProgress>(p =>
                {
                    progress.Report(new PipelineProgress
                    {
                        CurrentFileIndex = files.Count,
                        TotalFiles = files.Count,
                        StatusMessage = $"Imposition: {p.StatusMessage}"
                    });
                });

                // The result is handled like merge: success sets ImpositionSuccess and counts one
                // step, and failure is only logged.
                var impositionResult = await _impositionService.ExecuteAsync(
                    impositionFiles,
                    impositionConfig.OutputPath,
                    impositionConfig.Settings,
                    applyWatermark,
                    watermarkText,
                    impositionProgress,
                    ct);

                if (impositionResult.Success)
                {
                    result.ImpositionSuccess = true;
                    result.StepsExecuted++;
                }
                else
                {
                    _messages.AddError($"Pipeline imposition failed: {impositionResult.Error}");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _messages.AddError($"Pipeline imposition: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        return result;
    }

    /// <summary>
    /// Labels used in progress messages. Unlisted values fall back to the enum name.
    /// </summary>
    private static string GetStepLabel(PipelineStepType type) => type switch
    {
        PipelineStepType.FindReplace => "Text Find & Replace",
        PipelineStepType.ImageReplace => "Image Replace",
        PipelineStepType.Redact => "Redact",
        PipelineStepType.Optimize => "Optimize",
        PipelineStepType.PdfA => "PDF/A Convert",
        PipelineStepType.Sign => "Sign",
        PipelineStepType.Security => "Security",
        PipelineStepType.Merge => "Merge",
        PipelineStepType.Imposition => "Print Layout",
        PipelineStepType.Rename => "Rename",
        PipelineStepType.Bates => "Bates Numbering",
        PipelineStepType.Metadata => "Metadata Scrub",
        PipelineStepType.Watermark => "Watermark",
        PipelineStepType.QrCodes => "QR Codes",
        _ => type.ToString()
    };

    /// <summary>
    /// Placement values not listed here, including any default value, map to a diagonal watermark.
    /// </summary>
    internal static Seltevan.PdfEditor.WatermarkPosition MapWatermarkPlacement(WatermarkPlacement placement) => placement switch
    {
        WatermarkPlacement.Top => Seltevan.PdfEditor.WatermarkPosition.Top,
        WatermarkPlacement.Bottom => Seltevan.PdfEditor.WatermarkPosition.Bottom,
        WatermarkPlacement.Center => Seltevan.PdfEditor.WatermarkPosition.Center,
        _ => Seltevan.PdfEditor.WatermarkPosition.Diagonal,
    };

    /// <summary>
    /// Accepts "RRGGBB" with or without a leading '#', and turns each channel into a 0–1 value. For
    /// example, "#FF8000" gives (1.0, about 0.502, 0.0).
    /// </summary>
    internal static Seltevan.PdfEditor.PdfColor ParseHexColor(string hex)
    {
        // Blank input, a length other than six digits, and non-hex digits all produce the same
        // light gray (0.75, 0.75, 0.75) instead of an error.
        if (string.IsNullOrWhiteSpace(hex)) return new Seltevan.PdfEditor.PdfColor(0.75, 0.75, 0.75);
        var value = hex.Trim();
        if (value.StartsWith("#")) value = value[1..];
        if (value.Length != 6) return new Seltevan.PdfEditor.PdfColor(0.75, 0.75, 0.75);
        try
        {
            var r = Convert.ToInt32(value[..2], 16) / 255.0;
            var g = Convert.ToInt32(value.Substring(2, 2), 16) / 255.0;
            var b = Convert.ToInt32(value.Substring(4, 2), 16) / 255.0;
            return new Seltevan.PdfEditor.PdfColor(r, g, b);
        }
        catch
        {
            return new Seltevan.PdfEditor.PdfColor(0.75, 0.75, 0.75);
        }
    }

    /// <summary>
    /// Returns sorted, distinct page numbers, or null when nothing valid is found. For example,
    /// "5-3, 7, 0, x" gives [3, 4, 5, 7]. The reversed range is swapped, 0 is dropped, and "x" is
    /// ignored.
    /// </summary>
    internal static int[] ParsePageRange(string range)
    {
        if (string.IsNullOrWhiteSpace(range)) return null;
        var pages = new HashSet<int>();
        foreach (var part in range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Contains('-'))
            {
                // The split keeps at most two parts, so "1-3-5" leaves "3-5" as the end, fails to
                // parse and drops the whole part. A leading "-2" has an empty start and is dropped
                // too.
                var bounds = part.Split('-', 2);
                if (int.TryParse(bounds[0], out int start) && int.TryParse(bounds[1], out int end))
                {
                    // Bounds below 1 are allowed in a range, but only positive pages are added, so
                    // "-" cases aside, a range like "0-2" yields pages 1 and 2.
                    if (start > end) (start, end) = (end, start);
                    for (int p = start; p <= end; p++)
                        if (p > 0) pages.Add(p);
                }
            }
            else if (int.TryParse(part, out int single) && single > 0)
            {
                pages.Add(single);
            }
        }
        // Returning null rather than an empty array when no page is valid gives the same value as
        // a blank range string.
        return pages.Count > 0 ? pages.OrderBy(p => p).ToArray() : null;
    }

    /// <summary>
    /// KeepReplacementSize maps to aspect-fill and ScaleToFit to aspect-fit. Any other fit mode
    /// stretches the image.
    /// </summary>
    internal static Seltevan.PdfEditor.ImageScaleMode MapFitMode(ImageFitMode fitMode) => fitMode switch
    {
        ImageFitMode.KeepReplacementSize => Seltevan.PdfEditor.ImageScaleMode.AspectFill,
        ImageFitMode.ScaleToFit => Seltevan.PdfEditor.ImageScaleMode.AspectFit,
        _ => Seltevan.PdfEditor.ImageScaleMode.Stretch
    };


    /// <summary>
    /// Stamps the batch watermark onto an output file in place, going through a temp file because
    /// the library writes to a separate output path. It takes no cancellation token, so once a file
    /// reaches this point it is always finished.
    /// </summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var wmOpts = TrialWatermark.Options();
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await Seltevan.PdfEditor.PdfWatermark.AddTextAsync(filePath, temp, watermarkText, wmOpts, CancellationToken.None);
            // The source is overwritten only after stamping succeeds. If stamping throws, the
            // output stays unstamped and the finally block removes any partial temp file.
            File.Copy(temp, filePath, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
