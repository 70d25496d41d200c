/*
 * Holds the optimize screen's settings and runs a batch optimization over the files returned by
 * the selection delegate. ExecuteOptimizeAsync checks the trial licence, backs up the originals
 * when overwriting, and passes the profile, custom values and output options to OptimizeService
 * with a Progress callback. It then fills Results, reports totals and writes the run log.
 * OnOutputModeChanged, EnforceLicenseConstraints and the folder picker keep OutputMode consistent
 * with the licence and the output folder. The command's CanExecute is re-evaluated whenever the
 * mode, the folder or IsProcessing changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class OptimizeViewModel : ObservableObject
{
    /// <summary>
    /// Invoked each time the count or the file list is needed, so every read sees the current
    /// selection.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly OptimizeService _optimizeService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    [ObservableProperty] private OptimizeProfile _selectedProfile = OptimizeProfile.Balanced;
    /// <summary>
    /// ImageDpi, JpegQuality, CompressStreams and RemoveMetadata are used by the Custom profile only.
    /// </summary>
    [ObservableProperty] private int _imageDpi = 150;
    [ObservableProperty] private int _jpegQuality = 80;
    [ObservableProperty] private bool _compressStreams = true;
    [ObservableProperty] private bool _removeMetadata;
    [ObservableProperty] private bool _includeInPipeline;

    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_optimized";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;
    [ObservableProperty] private bool _hasLastLog;

    public ObservableCollection<OptimizeFileResult> Results { get; } = new();

    /// <summary>
    /// Calls the delegate on every read; bindings update only after NotifyFileCountChanged.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    /// <summary>
    /// Mirrors the licence; NotifyLicenseChanged raises its change notification.
    /// </summary>
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    public OptimizeViewModel(Func<List<PdfFileItem>> getSelectedFiles, LicenseGuard licenseGuard, OptimizeService optimizeService, IMessageService messageService, OperationLogService logService, BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _optimizeService = optimizeService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    /// <summary>
    /// Example: SaveToFolder with a blank folder returns false, while AddSuffix and Overwrite need
    /// no folder.
    /// </summary>
    private bool CanExecuteOptimize() =>
        !IsProcessing && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteOptimize))]
    private async Task ExecuteOptimizeAsync(CancellationToken ct)
    {
        // Usage is tracked before the licence check and before the empty check, so a rejected run
        // or a run with zero files is still counted.
        _licenseGuard.TrackTrialUsage("Optimize", _getSelectedFiles().Count);
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        string? backupDir = null;
        // The backup is taken before any processing and outside the try block. It therefore exists
        // even if the run is later cancelled, and an exception from BackupFiles propagates before
        // IsProcessing is set.
        if (OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting optimization...";
        // The previous run's results are cleared up front and repopulated only after the whole
        // batch returns.
        Results.Clear();

        try
        {
            var progress = new Progress<OptimizeProgress>(p =>
            {
                // Example: file 1 of 5 gives 0.2; a TotalFiles of 0 gives 0.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            // Every setting is passed whatever SelectedProfile is.
            var result = await _optimizeService.ExecuteAsync(
                files, SelectedProfile, ImageDpi, JpegQuality, CompressStreams, RemoveMetadata,
                OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                _licenseGuard.RequiresWatermark, "PDF Batch Editor trial mode: purchase at www.store.example",
                progress, ct);

            foreach (var r in result.FileResults)
                Results.Add(r);

            // Example: 5,242,880 bytes saved reads "5.0 MB saved", and with 2 failures the suffix
            // reads ", 2 failed".
            var saved = $"{result.TotalBytesSaved / 1024.0 / 1024.0:F1} MB saved";
            var errorSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Optimize complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {saved}{errorSuffix}");
            LastResultSummary = $"{result.FilesProcessed} files, {saved}{errorSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                var logPath = _logService.LogOptimize(files, SelectedProfile, ImageDpi, JpegQuality, CompressStreams, RemoveMetadata,
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders, _licenseGuard.RequiresWatermark, result);
                // The backup folder is appended to the log file whose path LogOptimize returned;
                // this happens only for Overwrite runs.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
                // Set only when logging succeeds. A logging exception leaves HasLastLog unchanged
                // and is swallowed, so the finished run still reports normally.
                HasLastLog = true;
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Reached when the generated cancel command cancels the token passed to ExecuteAsync.
            _messageService.AddWarning("Optimize cancelled");
            LastResultSummary = "Optimize cancelled";
        }
        finally
        {
            // Runs on every exit, re-enabling the command through OnIsProcessingChanged.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The last folder chosen for optimize output, when stored, is offered as the picker's
        // starting point.
        var initial = DialogMemory.GetDirectory("OptimizeOutputFolder");
        var result = !string.IsNullOrEmpty(initial)
            ? await FolderPicker.Default.PickAsync(initial)
            : await FolderPicker.Default.PickAsync();
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("OptimizeOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            // OutputFolder is already set here, so OnOutputModeChanged does not reopen the picker.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged() => OnPropertyChanged(nameof(ActiveFileCount));

    public void EnforceLicenseConstraints()
    {
        // Reverting the mode runs OnOutputModeChanged again with AddSuffix, which only refreshes
        // CanExecute.
        if (!CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    public void NotifyLicenseChanged()
    {
        EnforceLicenseConstraints();
        // Raised after the mode is corrected, so the view sees the new licence state and a valid
        // mode together.
        OnPropertyChanged(nameof(CanOverwrite));
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Overwrite needs a licence, and SaveToFolder needs a folder; otherwise fall back to AddSuffix.
        if (value == OutputMode.Overwrite && !CanOverwrite)
            OutputMode = OutputMode.AddSuffix;
        else if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            // Execute starts the async picker command and returns. If OutputFolder is still blank
            // at that point, the mode reverts to AddSuffix below, and a folder chosen afterwards
            // sets SaveToFolder again through BrowseOutputFolderAsync.
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }
        // Runs for every mode change, including the nested ones, so the button reflects whether a
        // folder is required.
        ExecuteOptimizeCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputFolderChanged(string value) => ExecuteOptimizeCommand.NotifyCanExecuteChanged();
    partial void OnIsProcessingChanged(bool value) => ExecuteOptimizeCommand.NotifyCanExecuteChanged();
}
