/*
 * Holds the ordered list of batch steps, works out from the other tool view models which steps are
 * configured, and runs the enabled ones through PipelineService. RefreshDetectedSteps reads each
 * tool's current settings into a step's IsDetected flag and ConfigSummary text.
 * ExecutePipelineAsync reads the same sources again into per-step config objects, so the settings
 * used are those at run time, not at the last refresh. The step list order is passed to the
 * service as an ordered list of step types, and the move commands and ApplyStepState keep Rename
 * at the end. Output mode, license checks and progress state are shared by the commands and the
 * generated property-change hooks, and those hooks re-query whether the run command may execute.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class PipelineViewModel : ObservableObject
{
    /// <summary>
    /// Steps in run order. The list position is the order sent to PipelineService, and
    /// RefreshStepNumbers keeps each step's Order equal to its one-based position.
    /// </summary>
    public ObservableCollection<PipelineStep> Steps { get; } = [];

    /// <summary>
    /// Called each time the current file selection is needed, so counts and the run see the
    /// selection as it is at that moment rather than a stored copy.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    /// <summary>
    /// Consulted for overwrite permission, trial usage tracking, the processing check and whether
    /// output needs a trial watermark.
    /// </summary>
    private readonly LicenseGuard _licenseGuard;
    private readonly PipelineService _pipelineService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;

    // Step data sources
    private readonly FindReplaceViewModel _findReplace;
    private readonly MergeViewModel _merge;
    private readonly RedactViewModel _redact;
    private readonly OptimizeViewModel _optimize;
    private readonly PdfAViewModel _pdfA;
    private readonly SignViewModel _sign;
    /// <summary>
    /// Used only when OutputMode is Overwrite, to copy the input files before the run starts.
    /// </summary>
    private readonly BackupService _backupService;
    private readonly SecurityViewModel _security;
    private readonly RenameViewModel _rename;
    private readonly BatesViewModel _bates;
    private readonly WatermarkViewModel _watermark;
    private readonly MetadataViewModel _metadata;
    private readonly ImpositionViewModel _imposition;
    /// <summary>
    /// Set after construction and may be null. Every read checks for null, and with no instance the
    /// QR step stays undetected and no QR settings are passed.
    /// </summary>
    public QrCodeViewModel? QrCodes { get; set; }

    [ObservableProperty]
    private bool _isProcessing;

    // False until the first progress report of a run that carries a Completion
    // value; until then the bar is shown as indeterminate.
    private bool _progressMeasured;

    /// <summary>
    /// True while a run is active but no report with a Completion value has arrived yet, for
    /// example during the "Starting pipeline..." phase.
    /// </summary>
    public bool IsProgressIndeterminate => IsProcessing && !_progressMeasured;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private OutputMode _outputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _outputSuffix = "_pipeline";

    [ObservableProperty]
    private string _outputFolder = string.Empty;

    [ObservableProperty]
    private bool _preserveSubfolders = true;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _lastResultSummary = string.Empty;

    [ObservableProperty]
    private bool _hasLastLog;

    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    /// <summary>
    /// Counts steps that are both configured and switched on, which is exactly the set a run
    /// executes.
    /// </summary>
    public int EnabledStepCount => Steps.Count(s => s.IsDetected && s.IsEnabled);

    public int DetectedStepCount => Steps.Count(s => s.IsDetected);

    public bool HasDetectedSteps => Steps.Any(s => s.IsDetected);

    /// <summary>
    /// Merge is the only step type excluded, so this is true when any enabled step writes per-file
    /// output that needs an output mode. Imposition still counts as per-file by this test.
    /// </summary>
    public bool HasPerFileSteps => Steps.Any(s => s.IsDetected && s.IsEnabled && s.StepType != PipelineStepType.Merge);

    public bool HasActiveRenameStep => Steps.Any(s => s.StepType == PipelineStepType.Rename && s.IsDetected && s.IsEnabled);

    /// <summary>
    /// Depends on HasActiveRenameStep, so it is raised wherever that property is raised.
    /// </summary>
    public string OverwriteModeLabel => HasActiveRenameStep ? "Rename in place (overwrite)" : "Overwrite";

    /// <summary>
    /// Stores every dependency and seeds Steps with fourteen steps in their default order.
    /// </summary>
    public PipelineViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        PipelineService pipelineService,
        IMessageService messageService,
        OperationLogService logService,
        FindReplaceViewModel findReplace,
        MergeViewModel merge,
        RedactViewModel redact,
        OptimizeViewModel optimize,
        PdfAViewModel pdfA,
        SignViewModel sign,
        BackupService backupService,
        SecurityViewModel security,
        RenameViewModel rename,
        BatesViewModel bates,
        WatermarkViewModel watermark,
        MetadataViewModel metadata,
        ImpositionViewModel imposition)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _pipelineService = pipelineService;
        _messageService = messageService;
        _logService = logService;
        _findReplace = findReplace;
        _merge = merge;
        _redact = redact;
        _optimize = optimize;
        _pdfA = pdfA;
        _sign = sign;
        _backupService = backupService;
        _security = security;
        _rename = rename;
        _bates = bates;
        _watermark = watermark;
        _metadata = metadata;
        _imposition = imposition;

        // Initialize default steps in canonical order
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.FindReplace,
            Name = "Text Find & Replace",
            StepColor = "#3498db"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.ImageReplace,
            Name = "Image Find & Replace",
            StepColor = "#e94560"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Redact,
            Name = "Redact",
            StepColor = "#e67e22"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Optimize,
            Name = "Optimize",
            StepColor = "#1abc9c"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.PdfA,
            Name = "PDF/A Convert",
            StepColor = "#f39c12"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Sign,
            Name = "Sign",
            StepColor = "#27ae60"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Security,
            Name = "Security",
            StepColor = "#e74c3c"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Bates,
            Name = "Bates Numbering",
            StepColor = "#8e44ad"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Metadata,
            Name = "Metadata Scrub",
            StepColor = "#16a085"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Watermark,
            Name = "Watermark",
            StepColor = "#2980b9"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.QrCodes,
            Name = "QR Codes",
            StepColor = "#34495e"
        });
        // Merge and Print Layout are placed after the per-file steps in the default order.
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Merge,
            Name = "Merge",
            StepColor = "#9b59b6"
        });
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Imposition,
            Name = "Print Layout",
            StepColor = "#5d6d7e"
        });
        // Rename is added last. MoveStepUp, MoveStepDown and ApplyStepState all keep it in that
        // position.
        Steps.Add(new PipelineStep
        {
            StepType = PipelineStepType.Rename,
            Name = "Rename Files",
            StepColor = "#f1c40f"
        });
    }

    /// <summary>
    /// Re-derives each step's IsDetected flag and ConfigSummary from the tool view models, then
    /// renumbers the steps and raises change notifications for every derived property and for the
    /// run command's CanExecute. None of the computed properties track the tools on their own, so
    /// this must be called after tool settings or the file selection change. IsEnabled is left
    /// untouched, so a user's on/off choice survives a refresh.
    /// </summary>
    public void RefreshDetectedSteps()
    {
        foreach (var step in Steps)
        {
            switch (step.StepType)
            {
                case PipelineStepType.FindReplace:
                    // Only pairs with a non-empty find text count. A pair that has just a
                    // replacement text is ignored.
                    var frPairCount = _findReplace.Pairs.Count(p => !string.IsNullOrEmpty(p.FindText));
                    // The note is appended whether or not the step is detected. When it is null
                    // nothing is appended, because string concatenation treats null as empty.
                    string? mergeRisk = _findReplace.HasMergeData
                        ? " • Batch Merge is not included in pipelines — run it from Find & Replace"
                        : null;
                    step.IsDetected = frPairCount > 0;
                    step.ConfigSummary = (step.IsDetected
                        ? $"{frPairCount} find/replace pair(s) configured"
                        : "No text pairs configured") + mergeRisk;
                    break;

                case PipelineStepType.ImageReplace:
                    // Only images that have a replacement path count. The summary totals their
                    // occurrences, for example two images found 3 and 4 times give "2 image(s)
                    // with replacements, 7 occurrences".
                    var imgItems = _findReplace.Images
                        .Where(i => !string.IsNullOrEmpty(i.ReplacementImagePath))
                        .ToList();
                    step.IsDetected = imgItems.Count > 0;
                    step.ConfigSummary = step.IsDetected
                        ? $"{imgItems.Count} image(s) with replacements, {imgItems.Sum(i => i.TotalOccurrences)} occurrences"
                        : "No image replacements configured";
                    break;

                case PipelineStepType.Redact:
                    // A pattern must be both enabled and non-empty to count toward detection.
                    var rdEnabled = _redact.Patterns.Count(p => p.IsEnabled && !string.IsNullOrEmpty(p.Pattern));
                    step.IsDetected = rdEnabled > 0;
                    step.ConfigSummary = step.IsDetected
                        ? $"{rdEnabled} redaction pattern(s) enabled"
                        : "No redaction patterns enabled";
                    break;

                case PipelineStepType.Optimize:
                    var optCount = _getSelectedFiles().Count;
                    // Optimize needs loaded files and an explicit opt-in. The summary checks files
                    // first, so with no files it says "No files loaded" even when the opt-in is
                    // off.
                    step.IsDetected = optCount > 0 && _optimize.IncludeInPipeline;
                    step.ConfigSummary = step.IsDetected
                        ? $"{_optimize.SelectedProfile} profile, {optCount} file(s)"
                        : optCount == 0
                            ? "No files loaded"
                            : "Not included in pipeline";
                    break;

                case PipelineStepType.PdfA:
                    var pdfaCount = _getSelectedFiles().Count;
                    // Only Convert mode makes the step runnable. Validate mode with files loaded
                    // gets a hint to switch modes.
                    step.IsDetected = pdfaCount > 0 && _pdfA.Mode == PdfAMode.Convert;
                    step.ConfigSummary = step.IsDetected
                        ? $"Convert to {_pdfA.Level}, {pdfaCount} file(s)"
                        : _pdfA.Mode == PdfAMode.Validate
                            ? "Mode set to Validate (switch to Convert for pipeline)"
                            : "No files loaded";
                    break;

                case PipelineStepType.Sign:
                    // Detection depends only on a loaded certificate, not on the file count.
                    step.IsDetected = _sign.HasCertificate;
                    step.ConfigSummary = step.IsDetected
                        ? $"{_sign.SignatureType} signature, cert: {_sign.LoadedCertificate?.Subject}"
                        : "No certificate loaded";
                    break;

                case PipelineStepType.Security:
                    // Decrypt mode is detected even without passwords, while any other mode needs
                    // HasPasswords.
                    step.IsDetected = _security.HasPasswords || _security.Mode == SecurityMode.Decrypt;
                    step.ConfigSummary = step.IsDetected
                        ? _security.Mode == SecurityMode.Encrypt
                            ? $"Encrypt with {_security.SelectedPreset} permissions"
                            : "Remove security (decrypt)"
                        : "No passwords configured";
                    break;

                case PipelineStepType.Rename:
                    // Same rule as redaction: a pattern must be enabled and have a non-empty find
                    // text.
                    var rnEnabled = _rename.Patterns.Count(p => p.IsEnabled && !string.IsNullOrEmpty(p.FindText));
                    step.IsDetected = rnEnabled > 0;
                    step.ConfigSummary = step.IsDetected
                        ? $"{rnEnabled} rename pattern(s) configured"
                        : "No rename patterns configured";
                    break;

                case PipelineStepType.Bates:
                    var batesCount = _getSelectedFiles().Count;
                    // Same files-plus-opt-in rule as Optimize. The summary shows Bates's sample
                    // stamp so the user can check the numbering format.
                    step.IsDetected = batesCount > 0 && _bates.IncludeInPipeline;
                    step.ConfigSummary = step.IsDetected
                        ? $"{_bates.SampleStamp}, {batesCount} file(s)"
                        : batesCount == 0
                            ? "No files loaded"
                            : "Not included in pipeline";
                    break;

                case PipelineStepType.Metadata:
                    var metaCount = _getSelectedFiles().Count;
                    step.IsDetected = metaCount > 0 && _metadata.IncludeInPipeline;
                    step.ConfigSummary = step.IsDetected
                        ? $"Scrub metadata, {metaCount} file(s)"
                        : metaCount == 0
                            ? "No files loaded"
                            : "Not included in pipeline";
                    break;

                case PipelineStepType.Watermark:
                    var wmCount = _getSelectedFiles().Count;
                    // Watermark also needs non-whitespace text. The summary checks, in order, for
                    // no files, then not included, then no text.
                    step.IsDetected = wmCount > 0 && _watermark.IncludeInPipeline
                        && !string.IsNullOrWhiteSpace(_watermark.Text);
                    step.ConfigSummary = step.IsDetected
                        ? $"\"{_watermark.Text}\", {_watermark.Placement}, {wmCount} file(s)"
                        : wmCount == 0
                            ? "No files loaded"
                            : !_watermark.IncludeInPipeline
                                ? "Not included in pipeline"
                                : "No watermark text set";
                    break;

                case PipelineStepType.QrCodes:
                    var qrCount = _getSelectedFiles().Count;
                    // Comparing to true turns a null QrCodes into false. The null-forgiving access
                    // below is only reached when IsDetected is true, which already required a
                    // non-null QrCodes.
                    var qrInclude = QrCodes?.IncludeInPipeline == true;
                    step.IsDetected = qrCount > 0 && qrInclude && !string.IsNullOrWhiteSpace(QrCodes?.Content);
                    step.ConfigSummary = step.IsDetected
                        ? $"\"{QrCodes!.Content}\", {QrCodes.Position}, {qrCount} file(s)"
                        : qrCount == 0
                            ? "No files loaded"
                            : !qrInclude
                                ? "Not included in pipeline"
                                : "No code content set";
                    break;

                case PipelineStepType.Merge:
                    // Merge reloads its own file list first, because its count comes from that
                    // list and not from the selected files.
                    _merge.RefreshFiles();
                    var mergeCount = _merge.EnabledFileCount;
                    // Needs at least two enabled merge files. With IncludeInPipeline on, one
                    // enabled file gives "Only 1 file selected (need at least 2)" and zero gives
                    // "No merge files configured".
                    step.IsDetected = mergeCount >= 2 && _merge.IncludeInPipeline;
                    step.ConfigSummary = step.IsDetected
                        ? $"{mergeCount} files to merge → {_merge.OutputFileName}"
                        : !_merge.IncludeInPipeline
                            ? "Not included in pipeline"
                            : mergeCount == 1
                                ? "Only 1 file selected (need at least 2)"
                                : "No merge files configured";
                    break;

                case PipelineStepType.Imposition:
                    var impCount = _getSelectedFiles().Count;
                    step.IsDetected = impCount > 0 && _imposition.IncludeInPipeline;
                    // Rows and Columns are shown as a grid, for example Rows 2 and Columns 3 read
                    // "2×3 per sheet".
                    step.ConfigSummary = step.IsDetected
                        ? $"{_imposition.Rows}×{_imposition.Columns} per sheet, {impCount} file(s) → {_imposition.OutputFileName}"
                        : !_imposition.IncludeInPipeline
                            ? "Not included in pipeline"
                            : "No files loaded";
                    break;
            }
        }

        // Renumbering here keeps Order in step with the list after a refresh.
        RefreshStepNumbers();

        OnPropertyChanged(nameof(HasDetectedSteps));
        OnPropertyChanged(nameof(HasPerFileSteps));
        OnPropertyChanged(nameof(DetectedStepCount));
        OnPropertyChanged(nameof(EnabledStepCount));
        OnPropertyChanged(nameof(HasActiveRenameStep));
        OnPropertyChanged(nameof(OverwriteModeLabel));
        // The run command's CanExecute depends on EnabledStepCount and HasPerFileSteps, so it is
        // re-queried after they may have changed.
        ExecutePipelineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Writes one-based positions, so the first step gets Order 1. It is called after every
    /// reorder.
    /// </summary>
    private void RefreshStepNumbers()
    {
        for (var i = 0; i < Steps.Count; i++)
            Steps[i].Order = i + 1;
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Does nothing when no folder is set or the folder does not exist.
        if (!string.IsNullOrEmpty(OutputFolder) && Directory.Exists(OutputFolder))
        {
            // Runs the "open" executable directly. ArgumentList passes the path as a single
            // argument, so spaces in the folder name need no quoting.
            var startInfo = new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(OutputFolder);
            Process.Start(startInfo);
        }
    }

    [RelayCommand]
    private void MoveStepUp(PipelineStep? step)
    {
        if (step == null) return;
        if (step.StepType == PipelineStepType.Rename) return; // Rename is always last
        var idx = Steps.IndexOf(step);
        // IndexOf gives -1 for a step not in the list and 0 for the first step, and both are
        // skipped.
        if (idx > 0)
        {
            Steps.Move(idx, idx - 1);
            RefreshStepNumbers();
        }
    }

    [RelayCommand]
    private void MoveStepDown(PipelineStep? step)
    {
        if (step == null) return;
        if (step.StepType == PipelineStepType.Rename) return; // Rename is always last
        var idx = Steps.IndexOf(step);
        // For example, with fourteen steps and Rename last, Print Layout at index 12 cannot move
        // down, because index 13 holds Rename.
        if (idx >= 0 && idx < Steps.Count - 1)
        {
            // Never push another step down past the fixed Rename step
            if (Steps[idx + 1].StepType == PipelineStepType.Rename) return;
            Steps.Move(idx, idx + 1);
            RefreshStepNumbers();
        }
    }

    [RelayCommand]
    private void ToggleStep(PipelineStep? step)
    {
        // Undetected steps can't be toggled. After a toggle, the derived counts, the overwrite
        // label and the run command are refreshed.
        if (step == null || !step.IsDetected) return;
        step.IsEnabled = !step.IsEnabled;
        OnPropertyChanged(nameof(EnabledStepCount));
        OnPropertyChanged(nameof(HasPerFileSteps));
        OnPropertyChanged(nameof(HasActiveRenameStep));
        OnPropertyChanged(nameof(OverwriteModeLabel));
        ExecutePipelineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// For example, a run with only Merge enabled, SaveToFolder mode and no folder is still
    /// allowed, because HasPerFileSteps is false.
    /// </summary>
    private bool CanExecutePipeline()
    {
        if (IsProcessing) return false;
        if (EnabledStepCount == 0) return false;
        // Saving per-file results to a folder needs an output destination.
        if (HasPerFileSteps && OutputMode == OutputMode.SaveToFolder &&
            string.IsNullOrWhiteSpace(OutputFolder)) return false;
        return true;
    }

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecutePipeline))]
    private async Task ExecutePipelineAsync(CancellationToken ct)
    {
        // Trial usage is recorded before the processing check, so it is counted even when
        // CanProcess then stops the run.
        _licenseGuard.TrackTrialUsage("Pipeline", _getSelectedFiles().Count);
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        // An empty selection ends the run with a warning before any backup or config is built.
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Backup if overwriting
        string? backupDir = null;
        // The backup directory is kept so the operation log can record where the originals were
        // copied.
        if (OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        // Gather current step data
        var enabledSteps = Steps.Where(s => s.IsDetected && s.IsEnabled).ToList();

        // Sign computes a digital signature over fixed byte ranges, so anything
        // written after it — including QR stamping — invalidates the signature.
        var signStepIndex = enabledSteps.FindIndex(s => s.StepType == PipelineStepType.Sign);
        // FindIndex returns -1 when a step is absent, so the warning appears only when both steps
        // are enabled and QR comes later. It only warns, and the run continues in the chosen
        // order.
        var qrStepIndex = enabledSteps.FindIndex(s => s.StepType == PipelineStepType.QrCodes);
        if (signStepIndex >= 0 && qrStepIndex > signStepIndex)
        {
            _messageService.AddWarning(
                "QR Codes runs after Sign, so adding the codes will invalidate the signatures. " +
                "Move QR Codes above Sign in the pipeline to sign the stamped files instead.");
        }

        // QR settings are passed only when the QR step is enabled. They go in as the final
        // argument to ExecuteAsync.
        var qrConfig = enabledSteps.Any(s => s.StepType == PipelineStepType.QrCodes)
            ? QrCodes?.Settings
            : null;

        // Each data list is empty rather than null when its step is off, and it holds only the
        // entries that detection also counted.
        List<FindReplacePair>? frPairs = enabledSteps.Any(s => s.StepType == PipelineStepType.FindReplace)
            ? _findReplace.Pairs.Where(p => !string.IsNullOrEmpty(p.FindText)).ToList()
            : [];

        var imageFindItems = enabledSteps.Any(s => s.StepType == PipelineStepType.ImageReplace)
            ? _findReplace.Images.Where(i => !string.IsNullOrEmpty(i.ReplacementImagePath)).ToList()
            : [];

        var redactPatterns = enabledSteps.Any(s => s.StepType == PipelineStepType.Redact)
            ? _redact.Patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.Pattern)).ToList()
            : [];

        PipelineMergeConfig? mergeConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Merge))
        {
            var mergeFiles = _merge.Files.Where(f => f.IsEnabled).ToList();
            // With no merge folder set, output goes next to the first enabled merge file. For
            // example, /docs/a.pdf and the name "combined" give /docs/combined.pdf. ".pdf" is
            // added only when missing, ignoring case, so "Report.PDF" stays as it is.
            var mergeOutputDir = string.IsNullOrWhiteSpace(_merge.OutputFolder)
                ? (Path.GetDirectoryName(mergeFiles[0].FullPath) ?? ".")
                : _merge.OutputFolder;
            var mergeOutputPath = Path.Combine(mergeOutputDir, _merge.OutputFileName);
            if (!mergeOutputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                mergeOutputPath += ".pdf";

            mergeConfig = new PipelineMergeConfig
            {
                Files = mergeFiles,
                OutputPath = mergeOutputPath,
                AddBookmarks = _merge.AddBookmarks
            };
        }

        PipelineImpositionConfig? impositionConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Imposition))
        {
            // Without an imposition folder, output goes beside the first selected file, not beside
            // a merge file.
            var impositionDir = string.IsNullOrWhiteSpace(_imposition.OutputFolder)
                ? (Path.GetDirectoryName(files[0].FullPath) ?? ".")
                : _imposition.OutputFolder;
            var impositionPath = Path.Combine(impositionDir, _imposition.OutputFileName);
            if (!impositionPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                impositionPath += ".pdf";

            impositionConfig = new PipelineImpositionConfig
            {
                OutputPath = impositionPath,
                Settings = _imposition.BuildSettings()
            };
        }

        PipelineOptimizeConfig? optConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Optimize))
        {
            // The settings are copied from the Optimize view at run time, so changes made after
            // the last refresh still apply.
            optConfig = new PipelineOptimizeConfig
            {
                Profile = _optimize.SelectedProfile,
                ImageDpi = _optimize.ImageDpi,
                JpegQuality = _optimize.JpegQuality,
                CompressStreams = _optimize.CompressStreams,
                RemoveMetadata = _optimize.RemoveMetadata
            };
        }

        PipelineSignConfig? signConfig = null;
        // Sign also needs a certificate at run time. Without one, the config stays null even when
        // the step is enabled.
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Sign) && _sign.HasCertificate)
        {
            signConfig = new PipelineSignConfig
            {
                CertificatePath = _sign.CertificatePath,
                CertificatePassword = _sign.CertificatePassword,
                SignatureType = _sign.SignatureType,
                Reason = _sign.Reason,
                Location = _sign.Location
            };
        }

        PipelineRedactConfig? redactConfig = null;
        // Built from redactPatterns, which is empty when the Redact step is off, so the config is
        // null in that case.
        if (redactPatterns.Count > 0)
        {
            redactConfig = new PipelineRedactConfig
            {
                Patterns = redactPatterns,
                RedactStyle = _redact.RedactStyle,
                ReplacementText = _redact.ReplacementText
            };
        }

        PipelinePdfAConfig? pdfaConfig = null;
        // As in detection, only Convert mode produces a config.
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.PdfA) && _pdfA.Mode == PdfAMode.Convert)
        {
            pdfaConfig = new PipelinePdfAConfig
            {
                Level = _pdfA.Level
            };
        }

        PipelineSecurityConfig? securityConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Security))
        {
            // The mode and all password fields are passed together, and BuildPermissionFlags turns
            // the view's permission choices into one flags value.
            securityConfig = new PipelineSecurityConfig
            {
                Mode = _security.Mode,
                UserPassword = _security.UserPassword,
                OwnerPassword = _security.OwnerPassword,
                Permissions = _security.BuildPermissionFlags(),
                DecryptPassword = _security.DecryptPassword
            };
        }

        PipelineBatesConfig? batesConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Bates))
        {
            batesConfig = new PipelineBatesConfig
            {
                Prefix = _bates.Prefix,
                Suffix = _bates.Suffix,
                StartNumber = _bates.StartNumber,
                Digits = _bates.Digits,
                Position = _bates.Position,
                FontSize = _bates.FontSize,
                MarginInches = _bates.MarginInches,
                ConfidentialityLabel = _bates.ConfidentialityLabel,
                SkipFirstPage = _bates.SkipFirstPage,
                CounterAdvancesOnSkippedPages = _bates.CounterAdvancesOnSkippedPages,
                AllowSignedInput = _bates.AllowSignedInput,
                AddQrCode = _bates.AddQrCode
            };
        }

        PipelineMetadataConfig? metadataConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Metadata))
        {
            // Metadata scrubbing takes no options, so a default config just marks the step as on.
            metadataConfig = new PipelineMetadataConfig();
        }

        PipelineWatermarkConfig? watermarkConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Watermark))
        {
            watermarkConfig = new PipelineWatermarkConfig
            {
                Text = _watermark.Text,
                Placement = _watermark.Placement,
                FontSize = _watermark.FontSize,
                Opacity = _watermark.Opacity,
                ColorHex = _watermark.ColorHex,
                PageRange = _watermark.PageRange
            };
        }

        PipelineRenameConfig? renameConfig = null;
        if (enabledSteps.Any(s => s.StepType == PipelineStepType.Rename))
        {
            var enabledPatterns = _rename.Patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.FindText)).ToList();
            // An enabled Rename step with no usable patterns passes a null config.
            if (enabledPatterns.Count > 0)
            {
                renameConfig = new PipelineRenameConfig
                {
                    Patterns = enabledPatterns
                };
            }
        }

        // Execute pipeline
        IsProcessing = true;
        // Setting IsProcessing already raised IsProgressIndeterminate through its hook, but with
        // the previous run's _progressMeasured value. Resetting the flag and raising the property
        // again starts the bar as indeterminate.
        _progressMeasured = false;
        Progress = 0;
        ProgressText = "Starting pipeline...";
        OnPropertyChanged(nameof(IsProgressIndeterminate));

        try
        {
            // Progress<T> posts each report to the synchronization context captured when it was
            // created, so this handler updates bound properties on that context.
            var progress = new Progress<PipelineProgress>(p =>
            {
                // A cancelled run's final report can land after the finally below has
                // reset the bar; don't let it revive the status text.
                if (!IsProcessing) return;
                // Reports without Completion change only the text. The first report with a value
                // switches the bar to determinate for the rest of the run.
                if (p.Completion is { } completion)
                {
                    Progress = completion;
                    if (!_progressMeasured)
                    {
                        _progressMeasured = true;
                        OnPropertyChanged(nameof(IsProgressIndeterminate));
                    }
                }
                ProgressText = p.StatusMessage;
            });

            // The current order of the enabled steps becomes the step order handed to the service.
            var stepTypes = enabledSteps.Select(s => s.StepType).ToList();

            var result = await _pipelineService.ExecuteAsync(
                files, stepTypes,
                frPairs, imageFindItems, redactConfig, optConfig,
                pdfaConfig, signConfig, securityConfig,
                renameConfig, batesConfig, metadataConfig, watermarkConfig,
                mergeConfig, impositionConfig,
                OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                _licenseGuard.RequiresWatermark, "PDF Batch Editor trial mode: purchase at www.store.example",
                progress, ct, qrConfig);

            // For example, an Elapsed of 12.34 s with 5 files and 3 steps gives "Pipeline complete
            // in 12.3s: 5 files, 3 steps executed".
            var summary = $"Pipeline complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.StepsExecuted} steps executed";
            // Output file names are appended only for merge or imposition results the service
            // reports as successful.
            if (result.MergeSuccess)
                summary += $", merged → {Path.GetFileName(mergeConfig?.OutputPath ?? "")}";
            if (result.ImpositionSuccess)
                summary += $", imposed → {Path.GetFileName(impositionConfig?.OutputPath ?? "")}";
            _messageService.AddInfo(summary);
            LastResultSummary = $"{result.FilesProcessed} files processed, {result.StepsExecuted} steps ({result.Elapsed.TotalSeconds:F1}s)";

            // Log the pipeline operation for reproducibility
            try
            {
                // ConfigSummary is the text from the last RefreshDetectedSteps call, not from the
                // values read into the configs above.
                var stepSummaries = enabledSteps.Select(s => $"{s.Name}: {s.ConfigSummary}").ToList();
                // LogPipeline returns the log's path, which is then used to attach backup details.
                var logPath = _logService.LogPipeline(
                    files,
                    enabledSteps.Any(s => s.StepType == PipelineStepType.FindReplace),
                    enabledSteps.Any(s => s.StepType == PipelineStepType.ImageReplace),
                    enabledSteps.Any(s => s.StepType == PipelineStepType.Merge),
                    string.Join("; ", stepSummaries),
                    string.Empty, string.Empty,
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                    _licenseGuard.RequiresWatermark,
                    result);
                // Backup details are added only when an Overwrite run produced a backup directory.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
                // HasLastLog is set only when logging succeeds. Any exception in this block is
                // caught and dropped, so the completed run's messages stay in place.
                HasLastLog = true;
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here. Any other exception passes through after the
            // finally block has reset the progress state.
            _messageService.AddWarning("Pipeline cancelled");
            LastResultSummary = "Pipeline cancelled";
        }
        finally
        {
            // Setting IsProcessing to false re-enables the run command through its change hook,
            // and it also makes any late progress report ignored.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The last chosen folder is stored under this key, so the picker reopens where the user
        // left off.
        var lastDir = DialogMemory.GetDirectory("PipelineOutputFolder");
        var result = !string.IsNullOrEmpty(lastDir)
            ? await FolderPicker.Default.PickAsync(lastDir)
            : await FolderPicker.Default.PickAsync();

        // A cancelled pick leaves the folder and mode unchanged. A successful pick also switches
        // the mode to SaveToFolder.
        if (result.IsSuccessful && result.Folder != null)
        {
            DialogMemory.SetDirectory("PipelineOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged()
    {
        // ActiveFileCount is computed on each read, so its binding updates only when this is
        // called.
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    /// <summary>
    /// Forces the output mode off "overwrite" when the license can't overwrite.
    /// </summary>
    public void EnforceLicenseConstraints()
    {
        // Falls back to AddSuffix only when Overwrite is selected and the license doesn't allow
        // it. Other modes are left alone.
        if (!_licenseGuard.CanOverwrite && OutputMode == Models.OutputMode.Overwrite)
            OutputMode = Models.OutputMode.AddSuffix;
    }

    public void NotifyLicenseChanged()
    {
        // Applies the constraint first, then raises CanOverwrite, because that property is
        // computed from the guard.
        EnforceLicenseConstraints();
        OnPropertyChanged(nameof(CanOverwrite));
    }

    /// <summary>
    /// Captures type, name and enabled flag in the current order. Detection is not saved, since
    /// RefreshDetectedSteps recomputes it.
    /// </summary>
    public List<PipelineStepDto> GetStepState()
    {
        return Steps.Select(s => new PipelineStepDto
        {
            StepType = s.StepType,
            Name = s.Name,
            IsEnabled = s.IsEnabled
        }).ToList();
    }

    /// <summary>
    /// Rebuilds the order from saved state. For example, a saved list of Merge, Rename, Sign, Merge
    /// gives Merge, Rename, Sign, with the repeated Merge dropped. The unsaved types are then
    /// appended, and Rename is moved to the end. A null or empty list leaves the current order
    /// unchanged.
    /// </summary>
    public void ApplyStepState(List<PipelineStepDto>? dtos)
    {
        if (dtos == null || dtos.Count == 0) return;

        // Keyed by step type. Each type appears once in Steps, so the conversion has no duplicate
        // keys, and the step objects are reused rather than recreated.
        var existing = Steps.ToDictionary(s => s.StepType);
        Steps.Clear();
        var seen = new HashSet<PipelineStepType>();
        foreach (var dto in dtos)
        {
            // A saved entry is used only if a step of that type exists and the type hasn't been
            // placed yet. Unknown or repeated entries are skipped.
            if (existing.TryGetValue(dto.StepType, out var step) && seen.Add(dto.StepType))
            {
                step.IsEnabled = dto.IsEnabled;
                Steps.Add(step);
            }
        }
        // Add any new step types that weren't in the saved state
        foreach (var kvp in existing)
        {
            // Steps missing from the saved state are appended, so no step is lost when the saved
            // list is older or shorter.
            if (seen.Add(kvp.Key))
                Steps.Add(kvp.Value);
        }
        // Ensure Rename is always the last step
        var renameStep = Steps.FirstOrDefault(s => s.StepType == PipelineStepType.Rename);
        // The saved order may have put Rename earlier, so it is moved to the end here.
        if (renameStep != null && Steps.IndexOf(renameStep) != Steps.Count - 1)
        {
            Steps.Remove(renameStep);
            Steps.Add(renameStep);
        }

        RefreshStepNumbers();
    }

    /// <summary>
    /// Generated hook that runs after OutputMode has changed.
    /// </summary>
    partial void OnOutputModeChanged(OutputMode value)
    {
        if (value == Models.OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            // IsInitialized is read before dispatching, so the decision to show the dialog uses
            // the guard's state at the moment of the change. The reset to AddSuffix is dispatched
            // rather than done inside this hook.
            var showDialog = _licenseGuard.IsInitialized;
            Application.Current?.Dispatcher.Dispatch(async () =>
            {
                OutputMode = Models.OutputMode.AddSuffix;
                if (showDialog)
                {
                    await Application.Current!.MainPage!.DisplayAlert(
                        "Licensed Feature",
                        "Overwrite originals is a paid feature.\n\nPlease activate your license to use this option, or use \"Add suffix\" or \"Save to folder\" instead.",
                        "OK");
                }
            });
            // Returns without re-querying the run command. The dispatched reset to AddSuffix
            // re-enters this hook and reaches that call.
            return;
        }

        // SaveToFolder with no folder opens the picker. If the folder is still empty once Execute
        // returns, the mode falls back to AddSuffix, and BrowseOutputFolderAsync sets SaveToFolder
        // itself when a folder is picked.
        if (value == Models.OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = Models.OutputMode.AddSuffix;
        }

        // The mode is part of CanExecutePipeline's folder check, so the run command is re-queried.
        ExecutePipelineCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputFolderChanged(string value)
    {
        // An empty folder can block a SaveToFolder run, so the run command is re-queried whenever
        // the folder changes.
        ExecutePipelineCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProcessingChanged(bool value)
    {
        // Running state both blocks the run command and feeds IsProgressIndeterminate, so both are
        // refreshed.
        ExecutePipelineCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsProgressIndeterminate));
    }
}
